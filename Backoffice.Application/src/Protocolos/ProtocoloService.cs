using Backoffice.Application.Abstractions.Protocolos;
using Backoffice.Application.Auditoria;
using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Protocolos;

public sealed record ReasignarDto(bool Actualizado);

public sealed record BuscarProtocoloRequest(string NumeroProtocolo);

public sealed record ReasignarProtocoloRequest(string NumeroProtocolo, int DerivanteId);

/// <summary>
/// Errores propios del dominio de protocolos derivantes.
/// </summary>
public static class ProtocoloErrors
{
    /// <summary>
    /// The same "not found" error covers both a missing protocol and one with no referring doctor,
    /// because the client returns null in either case.
    /// </summary>
    public static Error NoEncontrado(string numeroProtocolo) =>
        Error.NotFound("Protocolo.NoEncontrado", $"No se encontro el protocolo {numeroProtocolo} o no tiene derivante asignado.");

    /// <summary>
    /// A blank provider message falls back to a generic text so the failure always carries a
    /// readable description.
    /// </summary>
    public static Error ProviderError(string? errorMessage) =>
        Error.Problem(
            "Protocolo.ProviderError",
            string.IsNullOrWhiteSpace(errorMessage)
                ? "El proveedor no pudo actualizar el derivante del protocolo."
                : errorMessage);
}

/// <summary>
/// Casos de uso del dominio "Protocolos Secretaria": buscar el derivante de un protocolo y
/// reasignarlo a otro profesional. No conoce Dapper/SQL Server — usa <see cref="IProtocoloClient"/>.
/// Toda escritura queda auditada acá (igual que el resto del backoffice).
/// </summary>
public sealed class ProtocoloService
{
    private readonly IProtocoloClient _protocoloClient;
    private readonly AuditoriaService _auditoriaService;

    public ProtocoloService(IProtocoloClient protocoloClient, AuditoriaService auditoriaService)
    {
        _protocoloClient = protocoloClient;
        _auditoriaService = auditoriaService;
    }

    /// <summary>
    /// Devuelve los datos del paciente + la sede + el derivante actual que le corresponden
    /// al protocolo, o un error de "no encontrado" si el protocolo no existe o no tiene derivante.
    /// </summary>
    public async Task<Result<ProtocoloDerivanteDto>> BuscarAsync(string numeroProtocolo, CancellationToken ct = default)
    {
        ProtocoloDerivante? encontrado = await _protocoloClient.BuscarPorProtocoloAsync(numeroProtocolo, ct);
        if (encontrado is null)
        {
            return Result.Failure<ProtocoloDerivanteDto>(ProtocoloErrors.NoEncontrado(numeroProtocolo));
        }

        return Result.Success(Map(encontrado));
    }

    /// <summary>
    /// Reasigna el derivante del protocolo. Audita Antes/Después con
    /// <c>AuditoriaEstadoFactory.Crear</c>: el "antes" se captura con una lectura previa a la
    /// escritura; el "después" se lee al registrar la auditoría.
    /// </summary>
    public async Task<Result<ReasignarDto>> ReasignarAsync(
        string numeroProtocolo,
        int derivanteId,
        string? actorUsername,
        CancellationToken ct = default)
    {
        actorUsername = AuditoriaActores.Normalizar(actorUsername);

        // Lectura del estado anterior, antes de la escritura. Si falla, la reasignación
        // sigue igual y el error se informa al registrar la auditoría.
        ProtocoloDerivanteDto? estadoInicial = null;
        Exception? errorEstadoInicial = null;
        try
        {
            ProtocoloDerivante? antes = await _protocoloClient.BuscarPorProtocoloAsync(numeroProtocolo, ct);
            if (antes is not null)
            {
                estadoInicial = Map(antes);
            }
        }
        catch (Exception ex)
        {
            errorEstadoInicial = ex;
        }

        // The write proceeds even when the prior read failed or found nothing; a failed audit
        // precondition never blocks the reassignment.
        ReasignarResultado resultado = await _protocoloClient.ReasignarAsync(
            numeroProtocolo,
            derivanteId,
            ct);

        // Nothing is audited when the provider reports no update, so only real changes leave an
        // audit record.
        if (!resultado.Actualizado)
        {
            return Result.Failure<ReasignarDto>(ProtocoloErrors.ProviderError(resultado.ErrorMessage));
        }

        await _auditoriaService.RegistrarAsync(
            async auditCt =>
            {
                // Read failures are rethrown inside the audit callback so the audit service
                // handles them together with the write's record.
                if (errorEstadoInicial is not null)
                {
                    throw new InvalidOperationException(
                        $"No se pudo consultar el estado inicial del protocolo {numeroProtocolo}.",
                        errorEstadoInicial);
                }

                if (estadoInicial is null)
                {
                    throw new InvalidOperationException(
                        $"No se encontró el estado inicial del protocolo {numeroProtocolo}.");
                }

                // The "after" state is read again rather than built from the request, so the audit
                // reflects what the provider actually stored.
                ProtocoloDerivante despues = await _protocoloClient.BuscarPorProtocoloAsync(numeroProtocolo, auditCt)
                    ?? throw new InvalidOperationException(
                        $"No se encontró el estado final del protocolo {numeroProtocolo}.");

                return new AuditoriaCambio(
                    actorUsername,
                    "Protocolos",
                    "AsignarProtocolo",
                    numeroProtocolo,
                    AuditoriaEstadoFactory.Crear(estadoInicial),
                    AuditoriaEstadoFactory.Crear(Map(despues)));
            },
            ct);

        return Result.Success(new ReasignarDto(true));
    }

    /// <summary>
    /// Used for both the lookup result and the audit states, so the before and after snapshots
    /// always share the same shape.
    /// </summary>
    private static ProtocoloDerivanteDto Map(ProtocoloDerivante p) => new(
        p.PacienteNombre,
        p.PacienteApellido,
        p.NumeroProtocolo,
        p.Sede,
        p.DescripcionPracticaPrincipal,
        new DerivanteDto(p.Derivante.IdEges, p.Derivante.MatriculaNacional, p.Derivante.MatriculaProvincial,
            p.Derivante.Nombre, p.Derivante.Apellido));
}
