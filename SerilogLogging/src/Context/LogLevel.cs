/*
 * Severity choices that LoggerExtensions maps one-to-one onto Serilog's logging methods.
 */
namespace SerilogLogging.Context;

public enum LogLevel
{
	Verbose,
	Debug,
	Information,
	Warning,
	Error,
	Fatal
}
