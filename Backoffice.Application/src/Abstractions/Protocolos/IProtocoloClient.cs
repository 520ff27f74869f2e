namespace Backoffice.Application.Abstractions.Protocolos;

/// <summary>
/// Referring doctor of a protocol as the Protocolos API reports it. IdEges is the id a protocol is
/// reassigned to.
/// </summary>
public sealed record DerivanteInfo(
    int? IdEges,
    string? MatriculaNacional,
    string? MatriculaProvincial,
    string? Nombre,
    string? Apellido);

/// <summary>
/// Answer of a reassignment; ErrorMessage is the provider's text when it did not update.
/// </summary>
public sealed record ReasignarResultado(bool Actualizado, string? ErrorMessage);

/// <summary>
/// Client of the Protocolos API.
/// </summary>
public interface IProtocoloClient
{
    /// <summary>
    /// Null when the protocol does not exist or has no referring doctor.
    /// </summary>
    Task<ProtocoloDerivante?> BuscarPorProtocoloAsync(string numeroProtocolo, CancellationToken ct = default);

    Task<ReasignarResultado> ReasignarAsync(string numeroProtocolo, int derivanteId, CancellationToken ct = default);
}
