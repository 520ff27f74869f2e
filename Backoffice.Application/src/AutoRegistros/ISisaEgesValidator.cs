using Backoffice.Domain.AutoRegistros;

namespace Backoffice.Application.AutoRegistros;

/// <summary>
/// Null from either method means no result is available yet, not a failed check; callers must keep
/// the registration pending rather than reject it.
/// </summary>
public interface ISisaEgesValidator
{
    /// <summary>
    /// Devuelve el resultado de SISA + EGES (datos combinados) o null si aún no está disponible.
    /// </summary>
    Task<SisaEgesResultado?> ValidarAsync(AutoRegistro autoRegistro, CancellationToken ct = default);

    /// <summary>
    /// Devuelve solo EGES; el campo SisaOk viene del registro ya validado por SISA.
    /// </summary>
    Task<SisaEgesResultado?> ValidarEgesAsync(AutoRegistro autoRegistro, CancellationToken ct = default);
}

/// <summary>
/// Implementación default que no realiza ninguna llamada (útil para pipelines aún no completos).
/// </summary>
public sealed class NotImplementedSisaEgesValidator : ISisaEgesValidator
{
    /// <summary>
    /// Always returns null, so every registration stays pending under this implementation.
    /// </summary>
    public Task<SisaEgesResultado?> ValidarAsync(AutoRegistro autoRegistro, CancellationToken ct = default)
        => Task.FromResult<SisaEgesResultado?>(null);

    /// <summary>
    /// Same as ValidarAsync: always null, leaving the EGES check pending.
    /// </summary>
    public Task<SisaEgesResultado?> ValidarEgesAsync(AutoRegistro autoRegistro, CancellationToken ct = default)
        => Task.FromResult<SisaEgesResultado?>(null);
}
