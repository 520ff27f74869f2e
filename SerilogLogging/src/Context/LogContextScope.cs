/*
 * Wraps one operation in a disposable scope. The constructor pushes correlation, operation and
 * optional operation id onto Serilog's LogContext, swaps the ambient default operation and origin
 * in LoggerContext, and writes a start event. Dispose writes an end event with the elapsed
 * milliseconds and the final properties, evaluated only then. It then pops the pushed properties
 * and restores the saved defaults. Nested scopes restore the right values only if they are
 * disposed in reverse order of opening.
 */
using Serilog;
using Serilog.Context;

namespace SerilogLogging.Context;

public class LogContextScope : IDisposable
{
	private readonly IDisposable _correlation;
	private readonly IDisposable _operation;
	private readonly IDisposable _operationIdDisposable;
	private readonly ILogger _logger;
	private readonly string _operationName;
	private readonly DateTime _start;
	private readonly string _previousOperation;
	private readonly string _previousOrigin;

	private readonly Dictionary<string, Func<object>> _finalProps;

	public string CorrelationId { get; }
	public string OperationId { get; }

	public LogContextScope(LogContextConfig config)
	{
		// Operation is required. A missing correlation id gets a fresh GUID, while a missing
		// operation id is allowed and just skips its property.
		_operationName = config.Operation ?? throw new ArgumentNullException(nameof(config.Operation));
		CorrelationId = config.CorrelationId ?? Guid.NewGuid().ToString();
		OperationId = config.OperationId;
		_start = DateTime.UtcNow;
		_finalProps = config.FinalProps;

		// The outgoing defaults are saved so that Dispose can restore them. Origin falls back to
		// the operation name.
		_previousOperation = LoggerContext.DefaultOperation;
		_previousOrigin = LoggerContext.DefaultOrigin;
		LoggerContext.DefaultOperation = config.Operation;
		LoggerContext.DefaultOrigin = config.Origin ?? config.Operation;

		_correlation = LogContext.PushProperty("Header.CorrelationId", CorrelationId);
		_operation = LogContext.PushProperty("Header.Operation", _operationName);

		if (!string.IsNullOrWhiteSpace(OperationId))
		{
			_operationIdDisposable = LogContext.PushProperty("Header.OperationId", OperationId);
		}

		// Additional properties go onto this scope's own logger, not LogContext, so only its start
		// and end events carry them, not other log calls made inside the scope.
		_logger = Log.Logger;
		if (config.AdditionalProps != null)
		{
			foreach (var kvp in config.AdditionalProps)
			{
				_logger = _logger.ForContext(kvp.Key, kvp.Value);
			}
		}
		// OperationIdText is " [id]" or empty, so the message shows no brackets when no id was
		// given.
		_logger.Information("🔄 Iniciando operación: {Header.Operation} [{Header.CorrelationId}]{Header.OperationIdText}",
			_operationName, CorrelationId, string.IsNullOrWhiteSpace(OperationId) ? "" : " [" + OperationId + "]");
	}

	public void Dispose()
	{
		var duration = DateTime.UtcNow - _start;

		var logger = _logger
			.ForContext("Header.CorrelationId", CorrelationId)
			.ForContext("Header.Operation", _operationName)
			.ForContext("Header.OperationId", OperationId)
			.ForContext("Header.Duration", duration.TotalMilliseconds);

		if (_finalProps != null)
		{
			foreach (var kvp in _finalProps)
			{
				// Each function runs here, at disposal, so it can report state reached during the
				// operation. A null function yields a null value.
				logger = logger.ForContext(kvp.Key, kvp.Value?.Invoke());
			}
		}

		logger.Information("✅ Finalizó operación:  {Header.Operation} [{Header.CorrelationId}]{Header.OperationIdText} (duración: {Header.Duration}ms)",
			_operationName, CorrelationId, string.IsNullOrWhiteSpace(OperationId) ? "" : " [" + OperationId + "]", duration.TotalMilliseconds);


		// Pushed properties are popped only after the end event is written, so it still sees them,
		// and in reverse order, since each one restores the context as it was when it was pushed.
		_operationIdDisposable?.Dispose();
		_operation.Dispose();
		_correlation.Dispose();

		// Popping happens before this restore, and the restore returns the ambient defaults to the
		// enclosing scope's values, or to null at the top level.
		LoggerContext.DefaultOperation = _previousOperation;
		LoggerContext.DefaultOrigin = _previousOrigin;
	}

}
