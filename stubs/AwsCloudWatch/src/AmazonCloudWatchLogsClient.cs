// Stands in for AmazonCloudWatchLogsClient of the NuGet package AWSSDK.CloudWatchLogs (not served here).
// Instead of calling AWS it keeps each log group as a folder and each log stream as a file, one event a line,
// under logs/cloudwatch/<region> in the current directory. The credentials are not needed locally.
namespace Amazon.CloudWatchLogs;

public class AmazonCloudWatchLogsClient : IAmazonCloudWatchLogs
{
	private readonly string _root;

	public AmazonCloudWatchLogsClient(string awsAccessKeyId, string awsSecretAccessKey, RegionEndpoint region)
	{
		_root = Path.Combine(Directory.GetCurrentDirectory(), "logs", "cloudwatch", region.SystemName);
	}

	public void CreateLogGroup(string logGroupName) => Directory.CreateDirectory(GroupPath(logGroupName));

	/// <summary>
	/// Removes the streams of the group not written to within the retention period.
	/// </summary>
	public void PutRetentionPolicy(string logGroupName, int retentionInDays)
	{
		foreach (var stream in Directory.GetFiles(GroupPath(logGroupName)))
		{
			if (File.GetLastWriteTimeUtc(stream) < DateTime.UtcNow.AddDays(-retentionInDays))
				File.Delete(stream);
		}
	}

	// Fails with DirectoryNotFoundException when the log group does not exist.
	public void CreateLogStream(string logGroupName, string logStreamName) =>
		File.AppendAllText(StreamPath(logGroupName, logStreamName), string.Empty);

	public void PutLogEvents(string logGroupName, string logStreamName, IEnumerable<string> messages) =>
		File.AppendAllLines(StreamPath(logGroupName, logStreamName), messages);

	// Group names such as "/app/backoffice" become nested folders under the root.
	private string GroupPath(string logGroupName) => Path.Combine(_root, logGroupName.TrimStart('/'));

	private string StreamPath(string logGroupName, string logStreamName) => Path.Combine(GroupPath(logGroupName), logStreamName);
}
