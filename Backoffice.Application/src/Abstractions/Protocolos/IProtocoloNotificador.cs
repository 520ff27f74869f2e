/*
 * Declares an async notification of a ProtocoloDerivante, a record of optional patient, protocol
 * number, site and main practice text plus a DerivanteInfo.
 */
namespace Backoffice.Application.Abstractions.Protocolos;

public interface IProtocoloNotificador
{
    Task NotificarDerivanteAsync(
        ProtocoloDerivante protocolo,
        CancellationToken ct = default);
}

public sealed record ProtocoloDerivante(
    string? PacienteNombre,
    string? PacienteApellido,
    string? NumeroProtocolo,
    string? Sede,
    string? DescripcionPracticaPrincipal,
    DerivanteInfo Derivante);
