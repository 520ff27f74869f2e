using Backoffice.Domain.Usuarios;

namespace Backoffice.Application.Abstractions.Repositories;

public interface IBackofficeUserRepository
{
    Task<BackofficeUser?> GetByUsernameAsync(string username, CancellationToken ct = default);

    Task<BackofficeUser?> GetByIdAsync(long id, CancellationToken ct = default);

    /// <summary>
    /// Pages are 1-based; texto matches part of the username.
    /// </summary>
    Task<(IReadOnlyList<BackofficeUser> Items, int TotalCount)> GetPagedAsync(
        string? texto, bool? activo, int page, int pageSize, CancellationToken ct = default);

    /// <summary>
    /// The role is resolved from RoleCode; returns the new Id.
    /// </summary>
    Task<long> InsertAsync(BackofficeUser user, CancellationToken ct = default);

    /// <summary>
    /// Writes PasswordHash, Activo and FechaModificacion.
    /// </summary>
    Task UpdateAsync(BackofficeUser user, CancellationToken ct = default);

    Task DeleteAsync(long id, CancellationToken ct = default);
}
