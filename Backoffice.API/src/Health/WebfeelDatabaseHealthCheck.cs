/*
 * Checks the WebfeelHC database by opening a connection and running SELECT 1 within five seconds.
 * It reports Healthy or the registration's failure status, in both cases with the elapsed
 * milliseconds under "latencyMs", which HealthResponseWriter then shows.
 */
using System.Data.Common;
using System.Diagnostics;
using Backoffice.Infrastructure.Data;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

namespace Backoffice.API.Health
{
    public sealed class WebfeelDatabaseHealthCheck : IHealthCheck
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        private readonly IDbConnectionFactory _connectionFactory;
        private readonly ILogger<WebfeelDatabaseHealthCheck> _logger;

        public WebfeelDatabaseHealthCheck(IDbConnectionFactory connectionFactory, ILogger<WebfeelDatabaseHealthCheck> logger)
        {
            _connectionFactory = connectionFactory;
            _logger = logger;
        }

        public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
        {
            // Linked to the caller's token, so either host cancellation or the 5-second timeout
            // stops the open and the query.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(Timeout);

            // Started before opening, so the latency covers both connecting and the query.
            var stopwatch = Stopwatch.StartNew();
            try
            {
                await using var connection = (DbConnection)_connectionFactory.CreateConnection();
                await connection.OpenAsync(timeoutCts.Token);

                await using var command = connection.CreateCommand();
                command.CommandText = "SELECT 1";
                // The command's own timeout gets the same 5 seconds, as whole seconds.
                command.CommandTimeout = (int)Timeout.TotalSeconds;
                await command.ExecuteScalarAsync(timeoutCts.Token);

                return HealthCheckResult.Healthy(data: LatencyData(stopwatch));
            }
            catch (Exception ex)
            {
                // Any error, including cancellation from the timeout, is logged and reported with
                // the latency measured up to the failure; the status comes from the registration,
                // which is Unhealthy unless set otherwise.
                _logger.LogError(ex, "Healthcheck: la base WebfeelHC no responde");
                return new HealthCheckResult(context.Registration.FailureStatus, "No se pudo conectar a la base de datos", data: LatencyData(stopwatch));
            }
        }

        private static Dictionary<string, object> LatencyData(Stopwatch stopwatch) =>
            new() { ["latencyMs"] = stopwatch.ElapsedMilliseconds };
    }
}
