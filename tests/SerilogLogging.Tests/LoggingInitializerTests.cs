/*
 * Runs LoggingInitializer.Configure on in-memory settings and checks the CloudWatch sink's file
 * output under the working directory. With an access key, one stream file holds three enriched
 * JSON events; with an empty key no directory appears.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Serilog;
using SerilogLogging.Context;
using SerilogLogging.Setup;

namespace SerilogLogging.Tests;

public class LoggingInitializerTests
{
	private static string Configure(string accessKey)
	{
		// A fresh group per call keeps each test's output directory apart from any earlier run.
		var group = "/tests/" + Guid.NewGuid().ToString("N");
		LoggingInitializer.Configure(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
		{
			["Serilog:Properties:Application"] = "Backoffice",
			["CloudWatchLoggingOptions:LogGroupName"] = group,
			["CloudWatchLoggingOptions:Region"] = "us-east-1",
			["CloudWatchLoggingOptions:AccessKey"] = accessKey,
			["CloudWatchLoggingOptions:SecretKey"] = "secret",
			["CloudWatchLoggingOptions:Environment"] = "test"
		}).Build());
		using (new LogContextScope(new LogContextConfig { Operation = "Alta", CorrelationId = "C9" }))
		{
		}
		// Flushes and closes the logger so every event is on disk before the caller reads the
		// file.
		Log.CloseAndFlush();
		return Path.Combine(Directory.GetCurrentDirectory(), "logs", "cloudwatch", "us-east-1", group.TrimStart('/'));
	}

	[Fact]
	public void Configure_with_an_access_key_writes_enriched_events_to_the_log_stream()
	{
		var stream = Assert.Single(Directory.GetFiles(Configure("key")));
		Assert.StartsWith($"test-{Environment.MachineName}-", Path.GetFileName(stream));

		var events = File.ReadAllLines(stream).Select(line => JsonDocument.Parse(line).RootElement).ToList();
		// The initialization message, then the scope's start and end events.
		Assert.Equal(3, events.Count);
		Assert.Equal("Logging initialized successfully with Serilog.", events[0].GetProperty("@mt").GetString());
		Assert.All(events, e => Assert.Equal(["Backoffice", "test"], [e.GetProperty("AppName").GetString(), e.GetProperty("Environment").GetString()]));
		Assert.Equal("C9", events[2].GetProperty("CorrelationId").GetString());
	}

	[Fact]
	public void Configure_without_an_access_key_adds_no_cloud_sink()
	{
		Assert.False(Directory.Exists(Configure("")));
	}
}
