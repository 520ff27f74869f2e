using Backoffice.Application.AutoRegistros;
using Backoffice.Domain.AutoRegistros;

namespace Backoffice.Infrastructure.Sisa;

/// <summary>
/// Validates a self-registration against SISA and EGES through the interoperability hub, asking
/// with the DNI and the effective license numbers. Null (a registry did not answer) leaves the case
/// pending.
/// </summary>
public sealed class RealSisaEgesValidator : ISisaEgesValidator
{
    private readonly HubInteroperabilidadClient _hub;

    public RealSisaEgesValidator(HubInteroperabilidadClient hub)
    {
        _hub = hub;
    }

    /// <summary>
    /// Both registries must answer; with one answer missing the combined result is null.
    /// </summary>
    public async Task<SisaEgesResultado?> ValidarAsync(AutoRegistro autoRegistro, CancellationToken ct = default)
    {
        var sisa = await _hub.ConsultarSisaAsync(
            autoRegistro.Dni, autoRegistro.MatriculaNacionalEfectiva, autoRegistro.MatriculaProvincialEfectiva, ct);
        var eges = await _hub.ConsultarEgesAsync(
            autoRegistro.Dni, autoRegistro.MatriculaNacionalEfectiva, autoRegistro.MatriculaProvincialEfectiva, ct);
        if (sisa is null || eges is null)
        {
            return null;
        }

        return new SisaEgesResultado(sisa.Encontrado, eges.Encontrado, sisa.CodProfesionalSisa, eges.IdProfesionalEges);
    }

    /// <summary>
    /// SisaOk is kept from the registration.
    /// </summary>
    public async Task<SisaEgesResultado?> ValidarEgesAsync(AutoRegistro autoRegistro, CancellationToken ct = default)
    {
        var eges = await _hub.ConsultarEgesAsync(
            autoRegistro.Dni, autoRegistro.MatriculaNacionalEfectiva, autoRegistro.MatriculaProvincialEfectiva, ct);
        return eges is null
            ? null
            : new SisaEgesResultado(autoRegistro.SisaOk, eges.Encontrado, null, eges.IdProfesionalEges);
    }
}
