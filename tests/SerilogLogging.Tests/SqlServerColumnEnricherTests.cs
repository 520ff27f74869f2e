/*
 * Checks that SqlServerColumnEnricher keeps a TransactionId only when it parses as a long, whether
 * it was pushed under TransactionId or Header.TransactionId.
 */
using Serilog;
using Serilog.Context;
using SerilogLogging.Enrichers;

namespace SerilogLogging.Tests;

public class SqlServerColumnEnricherTests
{
	[Theory]
	[InlineData("TransactionId", "123", "123")]
	[InlineData("TransactionId", "12a", null)]
	[InlineData("Header.TransactionId", "456", 456L)]
	[InlineData("Header.TransactionId", "x", null)]
	public void TransactionId_is_kept_only_when_it_parses_as_long(string property, string value, object? expected)
	{
		var sink = new InMemorySink();
		// Same order as LoggingInitializer: the context properties come before the enricher runs.
		var logger = new LoggerConfiguration().Enrich.FromLogContext().Enrich.With(new SqlServerColumnEnricher("App")).WriteTo.Sink(sink).CreateLogger();
		using (LogContext.PushProperty(property, value))
		{
			logger.Information("event");
		}

		// Under plain TransactionId a kept value stays the string "123", while
		// Header.TransactionId yields the long 456.
		Assert.Equal(expected, InMemorySink.Prop(sink.Events[0], "TransactionId"));
	}
}
