/*
 * Adds flat columns to each event. These are AppName, the managed thread id, and a Logger name
 * taken from SourceContext or else the app name. It also copies CorrelationId, TransactionId and
 * ContextKey from the Header.* properties. Every addition uses AddPropertyIfAbsent, so any value
 * already on the event wins.
 */
using Serilog.Core;
using Serilog.Events;

using static System.Environment;

namespace SerilogLogging.Enrichers;

public class SqlServerColumnEnricher : ILogEventEnricher
{
    private readonly string _appName;

    public SqlServerColumnEnricher(string appName)
    {
        _appName = appName;
    }

    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("AppName", _appName));
        logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Thread", CurrentManagedThreadId.ToString()));

        if (logEvent.Properties.TryGetValue("SourceContext", out var source))
        {
            // A string property renders with quotes in ToString, and Trim removes them before the
            // value is copied.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Logger", source.ToString().Trim('"')));
        }
        else
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Logger", _appName));
        }

        if (logEvent.Properties.TryGetValue("Header.CorrelationId", out var corr))
        {
            logEvent.AddPropertyIfAbsent(
                propertyFactory.CreateProperty("CorrelationId", corr.ToString().Trim('"')));
        }

        // An existing TransactionId that does not parse as a long is dropped: "abc" is removed,
        // while "42" stays as it is. Header.TransactionId is copied, as a number, only when no
        // TransactionId exists and the header value parses as a long.
        if (logEvent.Properties.TryGetValue("TransactionId", out var tx))
        {
            if (!long.TryParse(tx.ToString().Trim('"'), out _))
            {
                logEvent.RemovePropertyIfPresent("TransactionId"); // Evita overflow
            }
        }
        else if (logEvent.Properties.TryGetValue("Header.TransactionId", out var txFromHeader))
        {
            if (long.TryParse(txFromHeader.ToString().Trim('"'), out var parsedTx))
            {
                logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("TransactionId", parsedTx));
            }
        }

        // ContextKey is copied from the header only when the event has none of its own.
        if (!logEvent.Properties.TryGetValue("ContextKey", out var existingContextKey))
        {
            if (logEvent.Properties.TryGetValue("Header.ContextKey", out var headerContext))
            {
                logEvent.AddPropertyIfAbsent(
                    propertyFactory.CreateProperty("ContextKey", headerContext.ToString().Trim('"')));
            }
        }
    }
}
