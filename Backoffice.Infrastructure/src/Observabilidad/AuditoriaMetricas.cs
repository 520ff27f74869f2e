using System.Diagnostics.Metrics;
using Backoffice.Application.Auditoria;

namespace Backoffice.Infrastructure.Observabilidad;

/// <summary>
/// Audit counters, published on the meter "Backoffice.Auditoria" for any metrics listener
/// (dotnet-counters, OpenTelemetry).
/// </summary>
public sealed class AuditoriaMetricas : IAuditoriaMetricas
{
    private static readonly Meter Meter = new("Backoffice.Auditoria");

    private static readonly Counter<long> FallasRegistro = Meter.CreateCounter<long>(
        "auditoria.registro.fallas",
        description: "Entradas de auditoría que no se pudieron registrar.");

    public void IncrementarFallasRegistro() => FallasRegistro.Add(1);
}
