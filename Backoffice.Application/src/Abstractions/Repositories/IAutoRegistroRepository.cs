/*
 * Storage contract for self-registration requests: a filtered page with its total, sorted
 * descending unless told otherwise, lookup by id, insert returning the new id, and update.
 */
using Backoffice.Domain.AutoRegistros;

namespace Backoffice.Application.Abstractions.Repositories;

public interface IAutoRegistroRepository
{
    Task<(IReadOnlyList<AutoRegistro> Items, int Total)> GetAsync(
        AutoRegistroEstado? estado,
        string? texto,
        int page,
        int pageSize,
        string? sortBy = null,
        bool descending = true,
        CancellationToken ct = default);

    Task<AutoRegistro?> GetByIdAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// Returns the new Id.
    /// </summary>
    Task<long> InsertAsync(AutoRegistro a, CancellationToken ct = default);

    Task UpdateAsync(AutoRegistro a, CancellationToken ct = default);
}
