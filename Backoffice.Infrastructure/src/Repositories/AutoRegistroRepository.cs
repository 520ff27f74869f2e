/*
 * Stores and queries AutoRegistros rows with Dapper. It offers a paged search with optional state
 * and text filters, lookup by id, an insert that returns the new id, and an update of the review
 * and reprocess fields. Insert and update share the ToParams shape, which stores Estado as its
 * integer value. Each method opens and disposes its own connection.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Domain.AutoRegistros;
using Backoffice.Infrastructure.Data;
using Dapper;

namespace Backoffice.Infrastructure.Repositories;

internal sealed class AutoRegistroRepository : IAutoRegistroRepository
{
    /// <summary>
    /// GetByIdAsync repeats this same column list inline, so any column change must be made in both
    /// places.
    /// </summary>
    private const string SelectColumns =
        """
        Id, Nombres, Apellidos, Dni, Cuit, MatriculaNacionalNro, MatriculaProvincialNro,
        MatriculaNacionalAuxiliar, MatriculaProvincialAuxiliar, MatriculaTipo,
        IdProfesionalEges, CodProfesionalSisa, ClaveHash,
        Email, Celular, Sexo, FechaNacimiento, ProvinciaId, Especialidad,
        SisaOk, EgesOk, Estado, FechaSolicitud, FechaRevision, RevisadoPor, Observaciones
        """;

    private readonly IDbConnectionFactory _connectionFactory;

    public AutoRegistroRepository(IDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    public async Task<(IReadOnlyList<AutoRegistro> Items, int Total)> GetAsync(
        AutoRegistroEstado? estado,
        string? texto,
        int page,
        int pageSize,
        string? sortBy = null,
        bool descending = true,
        CancellationToken ct = default)
    {
        using var conn = _connectionFactory.CreateConnection();

        // Starting with 1 = 1 lets each optional condition be appended with a plain AND. The
        // clause holds only fixed text; user values travel as parameters.
        var where = " WHERE 1 = 1";
        if (estado.HasValue)
        {
            where += " AND Estado = @estado";
        }
        // The text is matched as a substring against names, DNI and both registration numbers.
        if (!string.IsNullOrWhiteSpace(texto))
        {
            where += " AND (Nombres LIKE @texto OR Apellidos LIKE @texto OR Dni LIKE @texto\n" +
                     "      OR MatriculaNacionalNro LIKE @texto OR MatriculaProvincialNro LIKE @texto)";
        }

        // Id DESC is always added after the chosen order, whatever the direction, so rows with
        // equal sort values come out in a fixed order.
        var orderBy = BuildOrderBy(sortBy, descending);
        // The offset is computed in SQL; page 2 with pageSize 20 skips 20 rows. The count reuses
        // the same where, so Total covers every matching row, not just the page.
        var sql = $"""
            SELECT {SelectColumns} FROM AutoRegistros
            {where}
            ORDER BY {orderBy}, Id DESC
            OFFSET (@page - 1) * @pageSize ROWS FETCH NEXT @pageSize ROWS ONLY;

            SELECT COUNT(1) FROM AutoRegistros {where};
            """;

        // Estado is sent as int?, matching how ToParams stores it. texto is trimmed and wrapped in
        // % only when it is not blank, the same test that adds its condition.
        var p = new
        {
            estado = estado.HasValue ? (int?)estado.Value : null,
            texto = string.IsNullOrWhiteSpace(texto) ? null : $"%{texto.Trim()}%",
            page,
            pageSize
        };

        // Rows are read before the count because the batch returns them in that order.
        using var grid = await conn.QueryMultipleAsync(sql, p);
        var items = (await grid.ReadAsync<AutoRegistro>()).AsList();
        var total = await grid.ReadSingleAsync<int>();
        return (items, total);
    }

    /// <summary>
    /// Maps client sort keys to fixed columns; a null or unknown key falls back to FechaSolicitud,
    /// so no input reaches the SQL text. The name keys sort by Apellidos, then Nombres. For
    /// example, ("dni", false) gives "Dni ASC" and ("nombre", true) gives "Apellidos DESC, Nombres
    /// DESC".
    /// </summary>
    private static string BuildOrderBy(string? sortBy, bool descending)
    {
        var dir = descending ? "DESC" : "ASC";
        var col = sortBy switch
        {
            "nombre" or "apellidos" or "nombreCompleto" => "Apellidos",
            "dni" => "Dni",
            "mn" => "MatriculaNacionalNro",
            "mp" => "MatriculaProvincialNro",
            "fechaSolicitud" => "FechaSolicitud",
            _ => "FechaSolicitud"
        };

        return col == "Apellidos" ? $"Apellidos {dir}, Nombres {dir}" : $"{col} {dir}";
    }

    /// <summary>
    /// Returns null when no row has that Id.
    /// </summary>
    public async Task<AutoRegistro?> GetByIdAsync(long id, CancellationToken ct = default)
    {
        using var conn = _connectionFactory.CreateConnection();
        return await conn.QuerySingleOrDefaultAsync<AutoRegistro>(
            """
            SELECT Id, Nombres, Apellidos, Dni, Cuit, MatriculaNacionalNro, MatriculaProvincialNro,
            MatriculaNacionalAuxiliar, MatriculaProvincialAuxiliar, MatriculaTipo,
            IdProfesionalEges, CodProfesionalSisa, ClaveHash,
            Email, Celular, Sexo, FechaNacimiento, ProvinciaId, Especialidad,
            SisaOk, EgesOk, Estado, FechaSolicitud, FechaRevision, RevisadoPor, Observaciones FROM AutoRegistros WHERE Id = @id
            """,
            new { id });
    }

    /// <summary>
    /// OUTPUT INSERTED.Id hands the generated Id back as the single scalar. FechaRevision,
    /// RevisadoPor and Observaciones are not inserted.
    /// </summary>
    public async Task<long> InsertAsync(AutoRegistro a, CancellationToken ct = default)
    {
        using var conn = _connectionFactory.CreateConnection();
        return await conn.ExecuteScalarAsync<long>(
            """
            INSERT INTO AutoRegistros
                (Nombres, Apellidos, Dni, Cuit, MatriculaNacionalNro, MatriculaProvincialNro,
                 MatriculaNacionalAuxiliar, MatriculaProvincialAuxiliar, MatriculaTipo,
                 IdProfesionalEges, CodProfesionalSisa, ClaveHash,
                 Email, Celular, Sexo, FechaNacimiento, ProvinciaId, Especialidad,
                 SisaOk, EgesOk, Estado, FechaSolicitud)
            OUTPUT INSERTED.Id
            VALUES
                (@Nombres, @Apellidos, @Dni, @Cuit, @MatriculaNacionalNro, @MatriculaProvincialNro,
                 @MatriculaNacionalAuxiliar, @MatriculaProvincialAuxiliar, @MatriculaTipo,
                 @IdProfesionalEges, @CodProfesionalSisa, @ClaveHash,
                 @Email, @Celular, @Sexo, @FechaNacimiento, @ProvinciaId, @Especialidad,
                 @SisaOk, @EgesOk, @Estado, @FechaSolicitud);
            """,
            ToParams(a));
    }

    /// <summary>
    /// Only the listed review and reprocess columns change; names, DNI, CUIT, registration numbers
    /// and FechaSolicitud stay as stored. If no row has that Id, nothing changes and no error is
    /// raised.
    /// </summary>
    public async Task UpdateAsync(AutoRegistro a, CancellationToken ct = default)
    {
        using var conn = _connectionFactory.CreateConnection();
        await conn.ExecuteAsync(
            """
            UPDATE AutoRegistros
            SET Estado = @Estado,
                Observaciones = @Observaciones,
                RevisadoPor = @RevisadoPor,
                FechaRevision = @FechaRevision,
                -- Campos editables del reproceso ("Ver/Reprocesar profesional").
                MatriculaNacionalAuxiliar = @MatriculaNacionalAuxiliar,
                MatriculaProvincialAuxiliar = @MatriculaProvincialAuxiliar,
                IdProfesionalEges = @IdProfesionalEges,
                CodProfesionalSisa = @CodProfesionalSisa,
                ClaveHash = @ClaveHash,
                Email = @Email,
                Sexo = @Sexo,
                SisaOk = @SisaOk,
                EgesOk = @EgesOk
            WHERE Id = @Id;
            """,
            ToParams(a));
    }

    /// <summary>
    /// One parameter shape serves both insert and update. Estado is cast to int so the enum is
    /// stored as its number, the same form GetAsync filters on.
    /// </summary>
    private static object ToParams(AutoRegistro a) => new
    {
        a.Id,
        a.Nombres,
        a.Apellidos,
        a.Dni,
        a.Cuit,
        a.MatriculaNacionalNro,
        a.MatriculaProvincialNro,
        a.MatriculaNacionalAuxiliar,
        a.MatriculaProvincialAuxiliar,
        a.MatriculaTipo,
        a.IdProfesionalEges,
        a.CodProfesionalSisa,
        a.ClaveHash,
        a.Email,
        a.Celular,
        a.Sexo,
        a.FechaNacimiento,
        a.ProvinciaId,
        a.Especialidad,
        a.SisaOk,
        a.EgesOk,
        Estado = (int)a.Estado,
        a.FechaSolicitud,
        a.FechaRevision,
        a.RevisadoPor,
        a.Observaciones
    };
}
