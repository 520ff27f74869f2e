/*
 * Writes structured Step, Data, Request, Response and Error events through the static Serilog
 * logger. The short overloads take operation and origin from the ambient LoggerContext defaults
 * that a LogContextScope sets, then forward to the explicit overloads. Those build an anonymous
 * object and pass it to LogStructured, which logs it under LogData at the chosen level. Data,
 * request and response content is converted to text and cut to 2000 characters.
 */
using Serilog;
using Microsoft.AspNetCore.Mvc;

using static SerilogLogging.Context.LoggerContext;

namespace SerilogLogging.Context;

public static class LoggerExtensions
{
	// ======================
	// Métodos simples (autocontextuales)
	// ======================

	public static void LogStep(string description, LogLevel level = LogLevel.Information)
	{
		LogStep(DefaultOperation, DefaultOrigin, description, level);
	}

	public static void LogData(object data, string label = "🧾 Contenido", LogLevel level = LogLevel.Information)
	{
		LogData(DefaultOperation, DefaultOrigin, data, label, level);
	}

	public static void LogRequest(string path, object payload, LogLevel level = LogLevel.Information)
	{
		LogRequest(DefaultOperation, DefaultOrigin, path, payload, level);
	}

	public static void LogResponse(object response, LogLevel level = LogLevel.Information)
	{
		LogResponse(DefaultOperation, DefaultOrigin, response, level);
	}

	public static void LogError(string message, Exception ex = null, LogLevel level = LogLevel.Error)
	{
		LogError(DefaultOperation, DefaultOrigin, message, ex, level);
	}

	/// <summary>
	/// Both overloads default their second parameter to null, so a call with only a message needs a
	/// typed second argument to select one.
	/// </summary>
	public static void LogError(string message, ProblemDetails details = null, LogLevel level = LogLevel.Error)
	{
		LogError(DefaultOperation, DefaultOrigin, message, details, level);
	}

	// ======================
	// Métodos con operación + origen explícitos
	// ======================
	public static void LogStep(string operation, string origin, string description, LogLevel level)
	{
		var structured = new
		{
			Type = "Step",
			Operation = operation,
			Origin = origin,
			Description = description
		};
		LogStructured(structured, level);
	}

	public static void LogData(string operation, string origin, object data, string label, LogLevel level)
	{
		// Content comes from ToString, so an object without an override logs its type name, and
		// null becomes an empty string.
		var structured = new
		{
			Type = "Data",
			Operation = operation,
			Origin = origin,
			Label = label,
			Content = Truncate(data?.ToString())
		};
		LogStructured(structured, level);
	}

	public static void LogRequest(string operation, string origin, string path, object payload, LogLevel level)
	{
		var structured = new
		{
			Type = "Request",
			Operation = operation,
			Origin = origin,
			Path = path,
			Payload = Truncate(payload?.ToString())
		};
		LogStructured(structured, level);
	}

	public static void LogResponse(string operation, string origin, object response, LogLevel level)
	{
		var structured = new
		{
			Type = "Response",
			Operation = operation,
			Origin = origin,
			Response = Truncate(response?.ToString())
		};
		LogStructured(structured, level);
	}

	public static void LogError(string operation, string origin, string message, Exception ex, LogLevel level)
	{
		var structured = new
		{
			Type = "Error",
			Operation = operation,
			Origin = origin,
			Message = message,
			Exception = ex?.ToString()
		};
		LogStructured(structured, level);
	}

	public static void LogError(string operation, string origin, string message, ProblemDetails ex, LogLevel level)
	{
		// Fields are read with null-conditional access, so a null details object still logs a
		// ProblemDetails entry whose five fields are all null.
		var structured = new
		{
			Type = "Error",
			Operation = operation,
			Origin = origin,
			Message = message,
			ProblemDetails = new
			{
				ex?.Title,
				ex?.Detail,
				ex?.Status,
				ex?.Type,
				ex?.Instance
			}
		};
		LogStructured(structured, level);
	}

	// ======================
	// Helpers privados
	// ======================
	private static void LogStructured(object structured, LogLevel level)
	{
		// A level cast from a number outside the six defined values matches no case, and nothing
		// is logged.
		switch (level)
		{
			case LogLevel.Verbose:
				// The @ makes Serilog destructure the object into properties instead of rendering
				// it with ToString.
				Log.Verbose("{@LogData}", structured);
				break;
			case LogLevel.Debug:
				Log.Debug("{@LogData}", structured);
				break;
			case LogLevel.Information:
				Log.Information("{@LogData}", structured);
				break;
			case LogLevel.Warning:
				Log.Warning("{@LogData}", structured);
				break;
			case LogLevel.Error:
				Log.Error("{@LogData}", structured);
				break;
			case LogLevel.Fatal:
				Log.Fatal("{@LogData}", structured);
				break;
		}
	}

	/// <summary>
	/// Example: a 2500-character input keeps its first 2000 characters plus the truncation marker.
	/// An input of exactly 2000 characters is returned unchanged.
	/// </summary>
	private static string Truncate(string input, int maxLength = 2000)
	{
		if (string.IsNullOrEmpty(input)) return string.Empty;
		return input.Length > maxLength ? input[..maxLength] + "... [truncado]" : input;
	}
}
