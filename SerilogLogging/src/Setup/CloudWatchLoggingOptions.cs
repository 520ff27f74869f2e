/*
 * Settings bound from the CloudWatchLoggingOptions configuration section. The CloudWatch sink is
 * added only when AccessKey is non-blank, and the remaining values tune its batching, queueing and
 * retention.
 */
namespace SerilogLogging.Setup;

public class CloudWatchLoggingOptions
{
	public required string LogGroupName { get; init; }
	public required string Region { get; init; }
	public required string AccessKey { get; init; }
	public required string SecretKey { get; init; }
	public required string Environment { get; init; } = "dev";
	public int RetentionDays { get; init; } = 7;
	public int BatchSizeLimit { get; init; } = 20;
	public int QueueSizeLimit { get; init; } = 1000;
	public int PeriodSeconds { get; init; } = 10;
}
