/*
 * Tests LogContextScope: while open it pushes header properties onto the ambient log context and
 * sets the LoggerContext defaults, restoring both on dispose. Each test sends the static
 * Log.Logger to a fresh in-memory sink and reads events by position: a scope logs a start event
 * when opened and an end event when disposed.
 */
using Serilog;
using Serilog.Events;
using SerilogLogging.Context;
using static SerilogLogging.Tests.InMemorySink;

namespace SerilogLogging.Tests;

public class LogContextScopeTests
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test starts with an empty sink even though
	/// Log.Logger is static.
	/// </summary>
	private readonly InMemorySink _sink = new();

	public LogContextScopeTests()
	{
		Log.Logger = new LoggerConfiguration().Enrich.FromLogContext().WriteTo.Sink(_sink).CreateLogger();
	}

	/// <summary>
	/// A whitespace-only operation id is dropped, so the inside event has no Header.OperationId and
	/// Prop returns null.
	/// </summary>
	[Theory]
	[InlineData("OP-7", "OP-7")]
	[InlineData(" ", null)]
	public void Nested_scope_pushes_its_headers_and_restores_the_outer_ones(string operationId, string? expectedOperationId)
	{
		var before = (LoggerContext.DefaultOperation, LoggerContext.DefaultOrigin);
		using (new LogContextScope(new LogContextConfig { Operation = "Outer", Origin = "Api" }))
		{
			using (new LogContextScope(new LogContextConfig { Operation = "Inner", CorrelationId = "C1", OperationId = operationId }))
			{
				Assert.Equal(("Inner", "Inner"), (LoggerContext.DefaultOperation, LoggerContext.DefaultOrigin));
				Log.Information("inside");
			}
			Assert.Equal(("Outer", "Api"), (LoggerContext.DefaultOperation, LoggerContext.DefaultOrigin));
			Log.Information("after");
		}
		Assert.Equal(before, (LoggerContext.DefaultOperation, LoggerContext.DefaultOrigin));

		// Outer start, Inner start, inside, Inner end, after, Outer end.
		var (inside, innerEnd, after) = (_sink.Events[2], _sink.Events[3], _sink.Events[4]);
		Assert.Equal(["Inner", "C1", expectedOperationId], [Prop(inside, "Header.Operation"), Prop(inside, "Header.CorrelationId"), Prop(inside, "Header.OperationId")]);
		Assert.Equal("Inner", Prop(innerEnd, "Header.Operation"));
		Assert.IsType<double>(Prop(innerEnd, "Header.Duration"));
		Assert.Equal("Outer", Prop(after, "Header.Operation"));
		Assert.Null(Prop(after, "Header.OperationId"));
		// The inner correlation id is popped with the inner scope and does not reach events logged
		// after it.
		Assert.NotEqual("C1", Prop(after, "Header.CorrelationId"));
	}

	[Fact]
	public void End_event_carries_final_props_computed_at_dispose_and_additional_props_stay_on_the_scope_events()
	{
		var rows = 0;
		// FinalProps holds a delegate: rows is 0 when the scope opens and 3 at dispose, and the
		// end event reports 3.
		using (new LogContextScope(new LogContextConfig { Operation = "Import", AdditionalProps = { ["Source"] = "file" }, FinalProps = { ["Rows"] = () => rows } }))
		{
			rows = 3;
			Log.Information("inside");
		}

		var (start, inside, end) = (_sink.Events[0], _sink.Events[1], _sink.Events[2]);
		// AdditionalProps go only on the scope's own start and end events, not on events logged
		// inside it.
		Assert.Equal(["file", null, "file"], [Prop(start, "Source"), Prop(inside, "Source"), Prop(end, "Source")]);
		Assert.Equal(3, Prop(end, "Rows"));
	}

	[Fact]
	public void Scope_without_operation_throws_before_logging()
	{
		Assert.Throws<ArgumentNullException>(() => new LogContextScope(new LogContextConfig()));
		Assert.Empty(_sink.Events);
	}

	[Theory]
	[InlineData(2000, false)]
	[InlineData(2001, true)]
	public void LogData_cuts_content_at_2000_chars_and_takes_the_ambient_operation(int length, bool cut)
	{
		using (new LogContextScope(new LogContextConfig { Operation = "Alta", Origin = "Api" }))
		{
			Context.LoggerExtensions.LogData(new string('x', length));
		}

		// Index 1 because index 0 is the scope's start event; Operation and Origin in LogData come
		// from the enclosing scope.
		var data = ((StructureValue)_sink.Events[1].Properties["LogData"]).Properties.ToDictionary(p => p.Name, p => ((ScalarValue)p.Value).Value);
		Assert.Equal(["Data", "Alta", "Api"], [data["Type"], data["Operation"], data["Origin"]]);
		Assert.Equal(cut ? new string('x', 2000) + "... [truncado]" : new string('x', length), data["Content"]);
	}
}
