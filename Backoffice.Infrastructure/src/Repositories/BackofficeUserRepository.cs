/*
 * Reads and writes back-office user rows in a SQL Server database through Dapper, joining each
 * user to its role so reads return the role code as well as the role id. Every method opens its
 * own connection from the injected factory and disposes it when the method ends, so no connection
 * or transaction is shared between calls. The paged search runs its page query and its count query
 * in one round trip. Inserts resolve the role from its code inside the SQL.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Domain.Usuarios;
using Backoffice.Infrastructure.Data;
using Dapper;

namespace Backoffice.Infrastructure.Repositories;

internal sealed class BackofficeUserRepository(IDbConnectionFactory connectionFactory) : IBackofficeUserRepository
{
    /// <summary>
    /// Shared by the three reads; the RoleCode alias carries the joined role's code so Dapper can
    /// fill it by column name.
    /// </summary>
    private const string SelectColumns = """
        u.Id, u.Username, u.PasswordHash, u.Activo, u.FechaCreacion, u.FechaModificacion,
        u.RoleId, r.Code AS RoleCode
        """;

    public async Task<BackofficeUser?> GetByUsernameAsync(string username, CancellationToken ct = default)
    {
        using var conn = connectionFactory.CreateConnection();
        return await conn.QuerySingleOrDefaultAsync<BackofficeUser>(
            $"""
            SELECT {SelectColumns}
            FROM BackofficeUsers u
            INNER JOIN BackofficeRoles r ON r.Id = u.RoleId
            WHERE u.Username = @username
            """,
            new { username });
    }

    public async Task<BackofficeUser?> GetByIdAsync(long id, CancellationToken ct = default)
    {
        using var conn = connectionFactory.CreateConnection();
        return await conn.QuerySingleOrDefaultAsync<BackofficeUser>(
            $"""
            SELECT {SelectColumns}
            FROM BackofficeUsers u
            INNER JOIN BackofficeRoles r ON r.Id = u.RoleId
            WHERE u.Id = @id
            """,
            new { id });
    }

    public async Task<(IReadOnlyList<BackofficeUser> Items, int TotalCount)> GetPagedAsync(
        string? texto, bool? activo, int page, int pageSize, CancellationToken ct = default)
    {
        using var conn = connectionFactory.CreateConnection();

        // Starting from an always-true condition lets each optional filter be appended with AND;
        // the same string goes into both statements so the count matches the filtered rows.
        var filter = " WHERE 1 = 1";
        if (!string.IsNullOrWhiteSpace(texto)) filter += " AND u.Username LIKE @texto";
        if (activo.HasValue) filter += " AND u.Activo = @activo";

        var sql = $"""
            SELECT {SelectColumns}
            FROM BackofficeUsers u
            INNER JOIN BackofficeRoles r ON r.Id = u.RoleId
            {filter}
            ORDER BY u.Username
            OFFSET (@page - 1) * @pageSize ROWS FETCH NEXT @pageSize ROWS ONLY;

            SELECT COUNT(1)
            FROM BackofficeUsers u
            {filter};
            """;

        using var grid = await conn.QueryMultipleAsync(sql, new
        {
            texto = string.IsNullOrWhiteSpace(texto) ? null : $"%{texto.Trim()}%",
            activo,
            page,
            pageSize
        });

        // Results must be read in statement order: the rows first, then the single count.
        var items = (await grid.ReadAsync<BackofficeUser>()).AsList();
        var totalCount = await grid.ReadSingleAsync<int>();

        return (items, totalCount);
    }

    public async Task<long> InsertAsync(BackofficeUser user, CancellationToken ct = default)
    {
        using var conn = connectionFactory.CreateConnection();
        return await conn.ExecuteScalarAsync<long>(
            """
            DECLARE @ResolvedRoleId BIGINT = (SELECT Id FROM BackofficeRoles WHERE Code = @RoleCode);

            INSERT INTO BackofficeUsers (Username, PasswordHash, Activo, FechaCreacion, RoleId)
            OUTPUT INSERTED.Id
            VALUES (@Username, @PasswordHash, @Activo, @FechaCreacion, @ResolvedRoleId);
            """,
            user);
    }

    public async Task UpdateAsync(BackofficeUser user, CancellationToken ct = default)
    {
        using var conn = connectionFactory.CreateConnection();
        await conn.ExecuteAsync(
            """
            UPDATE BackofficeUsers
            SET PasswordHash = @PasswordHash,
                Activo = @Activo,
                FechaModificacion = @FechaModificacion
            WHERE Id = @Id;
            """,
            user);
    }

    public async Task DeleteAsync(long id, CancellationToken ct = default)
    {
        using var conn = connectionFactory.CreateConnection();
        await conn.ExecuteAsync("DELETE FROM BackofficeUsers WHERE Id = @id", new { id });
    }
}
