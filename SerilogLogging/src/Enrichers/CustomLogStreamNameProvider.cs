/*
 * Builds CloudWatch log stream names from the configured environment, this machine's name and the
 * current UTC time to the second, so calls in different seconds give different names.
 */
using Serilog.Sinks.AwsCloudWatch;
using static System.Environment;
namespace SerilogLogging.Enrichers;

public class CustomLogStreamNameProvider : ILogStreamNameProvider
{
	private readonly string _environment;

	public CustomLogStreamNameProvider(string environment)
	{
		_environment = environment;
	}

	public string GetLogStreamName()
	{
		var utcTimestamp = DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss");
		var machineName = MachineName;
		return $"{_environment}-{machineName}-{utcTimestamp}";
	}
}
