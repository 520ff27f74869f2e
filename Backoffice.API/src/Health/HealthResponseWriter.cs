/*
 * Turns the health report into a fixed JSON shape: overall status, a timestamp, the build version
 * and one block for the check named "database", with null fields left out of the output.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Backoffice.API.Health
{
    /// <summary>
    /// Serializa el HealthReport a un contrato propio, sin las coordenadas del entorno
    /// (nombre de maquina, ensamblado).
    /// </summary>
    public static class HealthResponseWriter
    {
        public const string DatabaseCheckName = "database";

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        private static readonly string? ApiVersion =
            typeof(HealthResponseWriter).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        public static Task WriteAsync(HttpContext context, HealthReport report)
        {
            // The indexer throws if no entry has this name, so a check must be registered under
            // "database", as Program does.
            var entrada = report.Entries[DatabaseCheckName];
            // A healthy result carries no description, so error becomes null and is dropped;
            // latencyMs is dropped the same way when the check stored no such key.
            var response = new
            {
                status = report.Status.ToString(),
                timestamp = DateTimeOffset.Now,
                version = new { api = "Healthy", build = ApiVersion },
                Database = new
                {
                    status = entrada.Status.ToString(),
                    latencyMs = entrada.Data.GetValueOrDefault("latencyMs"),
                    error = entrada.Description,
                },
            };

            return context.Response.WriteAsJsonAsync(response, JsonOptions);
        }
    }
}
