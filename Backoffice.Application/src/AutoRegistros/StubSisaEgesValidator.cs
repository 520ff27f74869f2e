/*
 * Test validator that decides SISA and EGES outcomes from fixed matricula codes without calling
 * any service. Both methods check the effective national matricula first and then the provincial
 * one, trimming each. The first recognised code decides the result. Null or unrecognised values
 * give null, which means the result is still pending.
 */
using Backoffice.Domain.AutoRegistros;

namespace Backoffice.Application.AutoRegistros;

/// <summary>
/// Implementación de prueba que evalúa números determinísticos de matrículas:
/// - 0000: ambos OK
/// - 1111: SISA OK, EGES falla
/// - 2222: SISA falla, EGES OK
/// - 9999: ambos fallan
/// Cualquier otro valor devuelve null (pendiente de validar por el job real).
/// </summary>
public sealed class StubSisaEgesValidator : ISisaEgesValidator
{
    public Task<SisaEgesResultado?> ValidarAsync(AutoRegistro autoRegistro, CancellationToken ct = default)
    {
        // Order matters here: with national 9999 and provincial 0000, the national code wins and
        // both checks fail.
        var candidatos = new[] { autoRegistro.MatriculaNacionalEfectiva, autoRegistro.MatriculaProvincialEfectiva };
        foreach (var matricula in candidatos)
        {
            // A passing SISA copies MatriculaNacionalNro and MatriculaProvincialNro, not the
            // Efectiva values matched here. A failing SISA leaves them null, and service IDs are
            // never filled.
            var resultado = matricula?.Trim() switch
            {
                "0000" => new SisaEgesResultado(true, true, null, null, autoRegistro.MatriculaNacionalNro,
                    autoRegistro.MatriculaProvincialNro),
                "1111" => new SisaEgesResultado(true, false, null, null, autoRegistro.MatriculaNacionalNro,
                    autoRegistro.MatriculaProvincialNro),
                "2222" => new SisaEgesResultado(false, true, null, null, null, null),
                "9999" => new SisaEgesResultado(false, false, null, null, null, null),
                _ => null
            };
            if (resultado is not null)
            {
                return Task.FromResult<SisaEgesResultado?>(resultado);
            }
        }

        return Task.FromResult<SisaEgesResultado?>(null);
    }

    public Task<SisaEgesResultado?> ValidarEgesAsync(AutoRegistro autoRegistro, CancellationToken ct = default)
    {
        // Uses the same codes as ValidarAsync, but only the EGES flag comes from them.
        var candidatos = new[] { autoRegistro.MatriculaNacionalEfectiva, autoRegistro.MatriculaProvincialEfectiva };
        foreach (var matricula in candidatos)
        {
            var egesOk = matricula?.Trim() switch
            {
                "0000" => true,
                "1111" => false,
                "2222" => true,
                "9999" => false,
                _ => (bool?)null
            };
            if (egesOk is not null)
            {
                // SisaOk is copied from the registro, so code 2222 reports EGES OK alongside
                // whatever SISA result the registro already holds.
                return Task.FromResult<SisaEgesResultado?>(
                    new SisaEgesResultado(autoRegistro.SisaOk, egesOk.Value, null, null, null, null));
            }
        }

        return Task.FromResult<SisaEgesResultado?>(null);
    }
}
