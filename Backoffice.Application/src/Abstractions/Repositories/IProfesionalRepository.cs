using Backoffice.Domain.Profesionales;

namespace Backoffice.Application.Abstractions.Repositories;

public interface IProfesionalRepository
{
    Task<(IReadOnlyList<Profesional> Items, int Total)> SearchAsync(
        string? texto, string? especialidad, bool? activo,
        string? dni, string? matricula, string? estadoRegistro, DateTime? fechaRegistro,
        string? sisa, string? eges,
        string? estadoProfesional,
        int page, int pageSize,
        CancellationToken ct = default);

    /// <summary>
    /// Codes of the data already taken by another professional (DNI_DUPLICADO,
    /// "EMAIL_DUPLICADO: ..."); empty when none.
    /// </summary>
    Task<IReadOnlyList<string>> BuscarDuplicadosAsync(
        string? dni, string? email, string? excluirEntityId = null, CancellationToken ct = default);

    Task<Profesional?> GetByIdAsync(string entityId, CancellationToken ct = default);

    Task UpdateAsync(Profesional profesional, CancellationToken ct = default);

    /// <summary>
    /// Null when the professional has no web login or it has no address.
    /// </summary>
    Task<ResetTokenResult?> GenerarTokenResetAsync(string entityId, CancellationToken ct = default);

    Task SetEstadoProfesionalAsync(string entityId, string estado, CancellationToken ct = default);

    Task<ProfesionalRegistroResult> RegisterFromAutoRegistroAsync(Profesional profesional, CancellationToken ct = default);
}
