// Stands in for IAmazonCloudWatchLogs of the NuGet package AWSSDK.CloudWatchLogs (not served here): the calls
// the stand-in CloudWatch sink makes on a log service.
namespace Amazon.CloudWatchLogs;

public interface IAmazonCloudWatchLogs
{
	void CreateLogGroup(string logGroupName);
	void PutRetentionPolicy(string logGroupName, int retentionInDays);
	void CreateLogStream(string logGroupName, string logStreamName);
	void PutLogEvents(string logGroupName, string logStreamName, IEnumerable<string> messages);
}
