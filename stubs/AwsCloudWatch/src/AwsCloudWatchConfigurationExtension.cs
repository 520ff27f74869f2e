// Stands in for the sink and the WriteTo.AmazonCloudWatch extension of the NuGet package
// Serilog.Sinks.AwsCloudWatch (not served here). Events are queued and written in batches through Serilog's
// own batching; each batch goes to one log stream of the log group through the given client.
using Amazon.CloudWatchLogs;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog.Sinks.AwsCloudWatch;

public static class AwsCloudWatchConfigurationExtension
{
	public static LoggerConfiguration AmazonCloudWatch(this LoggerSinkConfiguration loggerConfiguration, CloudWatchSinkOptions options, IAmazonCloudWatchLogs cloudWatchClient)
	{
		var batching = new BatchingOptions
		{
			BatchSizeLimit = options.BatchSizeLimit,
			QueueLimit = options.QueueSizeLimit,
			BufferingTimeLimit = options.Period
		};
		return loggerConfiguration.Sink(new CloudWatchLogSink(cloudWatchClient, options), batching);
	}
}

internal class CloudWatchLogSink : IBatchedLogEventSink
{
	private readonly IAmazonCloudWatchLogs _client;
	private readonly CloudWatchSinkOptions _options;
	private string _logStreamName;

	public CloudWatchLogSink(IAmazonCloudWatchLogs client, CloudWatchSinkOptions options)
	{
		_client = client;
		_options = options;
	}

	/// <summary>
	/// The group and the stream are set up on the first batch; a failure is left to Serilog's batching,
	/// which reports it to SelfLog and retries the batch.
	/// </summary>
	public Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
	{
		if (_logStreamName == null)
		{
			if (_options.CreateLogGroup)
			{
				_client.CreateLogGroup(_options.LogGroupName);
				if (_options.LogGroupRetentionPolicy != LogGroupRetentionPolicy.Indefinitely)
					_client.PutRetentionPolicy(_options.LogGroupName, (int)_options.LogGroupRetentionPolicy);
			}
			var logStreamName = _options.LogStreamNameProvider.GetLogStreamName();
			_client.CreateLogStream(_options.LogGroupName, logStreamName);
			_logStreamName = logStreamName;
		}

		_client.PutLogEvents(_options.LogGroupName, _logStreamName, batch.Select(Format).ToList());
		return Task.CompletedTask;
	}

	private string Format(LogEvent logEvent)
	{
		var writer = new StringWriter();
		_options.TextFormatter.Format(logEvent, writer);
		return writer.ToString().TrimEnd('\r', '\n');
	}
}
