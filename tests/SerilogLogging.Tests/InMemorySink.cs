using Serilog.Core;
using Serilog.Events;

// Log.Logger and SelfLog are static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SerilogLogging.Tests;

internal class InMemorySink : ILogEventSink
{
	public List<LogEvent> Events { get; } = [];

	public void Emit(LogEvent logEvent) => Events.Add(logEvent);

	public static object? Prop(LogEvent logEvent, string name) =>
		logEvent.Properties.TryGetValue(name, out var value) ? (value as ScalarValue)?.Value : null;
}
