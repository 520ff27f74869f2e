// Stands in for the options types of the NuGet package Serilog.Sinks.AwsCloudWatch (not served here): the
// members SerilogLogging sets.
using Serilog.Formatting;

namespace Serilog.Sinks.AwsCloudWatch;

public interface ILogStreamNameProvider
{
	string GetLogStreamName();
}

/// <summary>
/// Days a log group keeps its events; Indefinitely keeps them forever.
/// </summary>
public enum LogGroupRetentionPolicy
{
	Indefinitely = 0,
	OneDay = 1,
	ThreeDays = 3,
	FiveDays = 5,
	OneWeek = 7,
	TwoWeeks = 14,
	OneMonth = 30,
	TwoMonths = 60,
	ThreeMonths = 90,
	FourMonths = 120,
	FiveMonths = 150,
	SixMonths = 180,
	OneYear = 365,
	OneYearAndOneMonth = 400,
	OneYearAndSixMonths = 545,
	TwoYears = 731,
	FiveYears = 1827,
	TenYears = 3653
}

public class CloudWatchSinkOptions
{
	public string LogGroupName { get; set; }
	public ILogStreamNameProvider LogStreamNameProvider { get; set; }
	public bool CreateLogGroup { get; set; }
	public ITextFormatter TextFormatter { get; set; }
	public int BatchSizeLimit { get; set; }
	public int QueueSizeLimit { get; set; }
	public TimeSpan Period { get; set; }
	public byte RetryAttempts { get; set; }
	public LogGroupRetentionPolicy LogGroupRetentionPolicy { get; set; }
}
