/*
 * Builds and installs the global Serilog logger from configuration. It reads the Serilog section,
 * adds an Environment property, LogContext properties and the SqlServerColumnEnricher columns, and
 * adds a CloudWatch sink when an access key is configured. Serilog's own internal errors are kept
 * in a buffer, read through GetSelfLogMessages, and echoed to standard error.
 */
using Amazon;
using Amazon.CloudWatchLogs;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Formatting.Compact;
using Serilog.Sinks.AwsCloudWatch;
using SerilogLogging.Enrichers;

namespace SerilogLogging.Setup;

public static class LoggingInitializer
{
	public static string GetSelfLogMessages() => _selfLogBuffer.ToString();
	private static readonly StringWriter _selfLogBuffer = new();

	public static void Configure(IConfiguration config)
	{
		Serilog.Debugging.SelfLog.Enable(msg =>
		{
			_selfLogBuffer.WriteLine($"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}] {msg}");
			Console.Error.WriteLine("[Serilog SelfLog] " + msg);
		});

		var opts = config.GetSection("CloudWatchLoggingOptions").Get<CloudWatchLoggingOptions>();
		var application = config["Serilog:Properties:Application"] ?? "UnknownApp";


		var logConfig = new LoggerConfiguration()
			.ReadFrom.Configuration(config)
			.Enrich.WithProperty("Environment", opts?.Environment ?? "dev")
			.Enrich.FromLogContext()
			.Enrich.With(new SqlServerColumnEnricher(application));

		// Without an access key, no CloudWatch sink is added and events go only to the sinks
		// defined in configuration.
		if (!string.IsNullOrWhiteSpace(opts?.AccessKey))
		{
			var regionEndpoint = RegionEndpoint.GetBySystemName(opts.Region);
			var client = new AmazonCloudWatchLogsClient(opts.AccessKey, opts.SecretKey, regionEndpoint);

			// RetentionDays is cast straight to the enum, so the number is taken as the enum's
			// underlying value.
			var sinkOptions = new CloudWatchSinkOptions
			{
				LogGroupName = opts.LogGroupName,
				LogStreamNameProvider = new CustomLogStreamNameProvider(opts.Environment),
				CreateLogGroup = true,
				TextFormatter = new CompactJsonFormatter(),
				BatchSizeLimit = opts.BatchSizeLimit,
				QueueSizeLimit = opts.QueueSizeLimit,
				Period = TimeSpan.FromSeconds(opts.PeriodSeconds),
				RetryAttempts = 5,
				LogGroupRetentionPolicy = (LogGroupRetentionPolicy)opts.RetentionDays
			};

			logConfig.WriteTo.AmazonCloudWatch(sinkOptions, client);
		}

		// Log.Logger is replaced only after setup finishes, so an exception above leaves the
		// previous logger in place.
		Log.Logger = logConfig.CreateLogger();
		Log.Information("Logging initialized successfully with Serilog.");
	}
}
