namespace Backoffice.Application.Protocolos;

public sealed record DerivanteDto(
    int? IdEges,
    string? MatriculaNacional,
    string? MatriculaProvincial,
    string? Nombre,
    string? Apellido);

/// <summary>
/// Lookup result and audit snapshot of a protocol and its referring doctor.
/// </summary>
public sealed record ProtocoloDerivanteDto(
    string? PacienteNombre,
    string? PacienteApellido,
    string? NumeroProtocolo,
    string? Sede,
    string? DescripcionPracticaPrincipal,
    DerivanteDto Derivante);
