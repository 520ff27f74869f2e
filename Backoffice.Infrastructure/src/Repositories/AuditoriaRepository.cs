/*
 * Writes audit rows and reads them back as a page with a total, as a single detail row, or as a
 * capped export list. The paged and export queries share one WHERE clause and one parameter set
 * built from normalized filters. They also share an ORDER BY taken from a fixed list, so both
 * return rows in the same order. Each method opens its own connection from the factory and
 * disposes it when it returns.
 */
using System.Data;
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Auditoria;
using Backoffice.Infrastructure.Data;
using Dapper;

namespace Backoffice.Infrastructure.Repositories;

/// <summary>
/// Escribe y consulta <c>dbo.AuditoriaCambios</c>.
/// FechaUtc (columna DATETIME2) se proyecta como DATETIMEOFFSET en UTC.
/// </summary>
internal sealed class AuditoriaRepository : IAuditoriaRepository
{
    /// <summary>
    /// Proyectar <c>FechaUtc</c> (DATETIME2, naive) como DATETIMEOFFSET
    /// explícito en UTC.
    /// </summary>
    private const string ListColumns =
        "Id, Username, FechaUtc AT TIME ZONE 'UTC' AS FechaUtc, " +
        "Grupo, Accion, EntidadId, Motivo";

    /// <summary>
    /// Same columns as ListColumns, with FechaUtc moved ahead of Username; Dapper maps by column
    /// name, so only the raw column order of the export result differs.
    /// </summary>
    private const string ExportColumns =
        "Id, FechaUtc AT TIME ZONE 'UTC' AS FechaUtc, Username, " +
        "Grupo, Accion, EntidadId, Motivo";

    private const string DetailColumns =
        "Id, Username, FechaUtc AT TIME ZONE 'UTC' AS FechaUtc, " +
        "Grupo, Accion, EntidadId, Motivo,\n" +
        "EstadoInicial, EstadoFinal";

    /// <summary>
    /// Each condition is switched off when its parameter is NULL, so one SQL text serves any mix of
    /// filters. The date range is half-open: the start is inclusive and the end is exclusive. The
    /// Username LIKE uses backslash as its escape character, matching the escaping done in
    /// CrearPatronLike.
    /// </summary>
    private const string FilterSql = """
        WHERE (@FechaDesdeUtc IS NULL OR FechaUtc >= @FechaDesdeUtc)
          AND (@FechaHastaUtcExclusiva IS NULL OR FechaUtc < @FechaHastaUtcExclusiva)
          AND (@Grupo IS NULL OR Grupo = @Grupo)
          AND (@Accion IS NULL OR Accion = @Accion)
          AND (@EntidadId IS NULL OR EntidadId = @EntidadId)
          AND (@Username IS NULL OR Username LIKE @Username ESCAPE N'\')
        """;

    private readonly IDbConnectionFactory connectionFactory;

    public AuditoriaRepository(IDbConnectionFactory connectionFactory)
    {
        this.connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Dapper reads the named parameters from the properties of cambio. Id and FechaUtc are not in
    /// the column list, so their values come from the table itself.
    /// </summary>
    public async Task InsertAsync(
        AuditoriaCambio cambio,
        CancellationToken ct = default)
    {
        using var connection = connectionFactory.CreateConnection();
        await connection.ExecuteAsync(new CommandDefinition(
            """
            INSERT INTO dbo.AuditoriaCambios
                (Username, Grupo, Accion, EntidadId, EstadoInicial, EstadoFinal, Motivo)
            VALUES
                (@Username, @Grupo, @Accion, @EntidadId, @EstadoInicial, @EstadoFinal, @Motivo);
            """,
            cambio,
            cancellationToken: ct));
    }

    public async Task<(IReadOnlyList<AuditoriaDto> Items, int Total)> GetPagedAsync(
        AuditoriaFiltros filtros,
        CancellationToken ct = default)
    {
        // Only the normalized copy is used from here on; it supplies the filters, the sort and the
        // paging values.
        var normalizado = filtros.Normalizar();
        var parametros = CrearParametros(normalizado);
        var orderBy = CrearOrderBy(normalizado.SortBy, normalizado.Descending);

        // Page - 1 is cast to long before the multiply, so a large page number cannot overflow
        // int. For example, page 3 with PageSize 50 gives an offset of 100, and page 1 gives 0.
        parametros.Add(
            "Offset",
            (long)(normalizado.Page - 1) * normalizado.PageSize,
            DbType.Int64);
        parametros.Add("PageSize", normalizado.PageSize, DbType.Int32);

        // The batch holds two statements: the page of rows, then a count using the same filter and
        // parameters, so Total ignores paging. SQL Server needs an ORDER BY before OFFSET/FETCH.
        // The interpolated orderBy only ever holds literals from CrearOrderBy.
        var sql = $"""
            SELECT {ListColumns}
            FROM dbo.AuditoriaCambios
            {FilterSql}
            ORDER BY {orderBy}
            OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;

            SELECT COUNT(1)
            FROM dbo.AuditoriaCambios
            {FilterSql};
            """;

        using var connection = connectionFactory.CreateConnection();
        using var grid = await connection.QueryMultipleAsync(new CommandDefinition(
            sql,
            parametros,
            cancellationToken: ct));

        // The result sets must be read in batch order, rows first and the count second, or the
        // reads would not match.
        var items = (await grid.ReadAsync<AuditoriaDto>()).AsList();
        var total = await grid.ReadSingleAsync<int>();
        return (items, total);
    }

    /// <summary>
    /// Returns null when no row has that Id.
    /// </summary>
    public async Task<AuditoriaDetalleDto?> GetByIdAsync(
        long id,
        CancellationToken ct = default)
    {
        const string sql = """
            SELECT Id, Username, FechaUtc AT TIME ZONE 'UTC' AS FechaUtc, Grupo, Accion, EntidadId, Motivo,
            EstadoInicial, EstadoFinal
            FROM dbo.AuditoriaCambios
            WHERE Id = @Id;
            """;

        using var connection = connectionFactory.CreateConnection();
        return await connection.QuerySingleOrDefaultAsync<AuditoriaDetalleDto>(
            new CommandDefinition(
                sql,
                new { Id = id },
                cancellationToken: ct));
    }

    /// <summary>
    /// No paging here; all matching rows are returned up to the TOP limit, using the same filter
    /// and order as GetPagedAsync.
    /// </summary>
    public async Task<IReadOnlyList<AuditoriaExportacionDto>> GetForExportAsync(
        AuditoriaFiltros filtros,
        CancellationToken ct = default)
    {
        var normalizado = filtros.Normalizar();
        var parametros = CrearParametros(normalizado);
        var orderBy = CrearOrderBy(normalizado.SortBy, normalizado.Descending);

        // El tope de filas de la exportación se aplica también por SQL.
        parametros.Add(
            "MaxFilasConsulta",
            30001,
            DbType.Int32);

        var sql = $"""
            SELECT TOP (@MaxFilasConsulta) {ExportColumns}
            FROM dbo.AuditoriaCambios
            {FilterSql}
            ORDER BY {orderBy};
            """;

        using var connection = connectionFactory.CreateConnection();
        var resultados = await connection.QueryAsync<AuditoriaExportacionDto>(
            new CommandDefinition(
                sql,
                parametros,
                cancellationToken: ct));
        return resultados.AsList();
    }

    /// <summary>
    /// Every sort key is tie-broken by Id in the same direction, so rows with equal values keep a
    /// fixed order and pages neither overlap nor skip rows. Any enum value not listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static string CrearOrderBy(AuditoriaSortBy sortBy, bool descending)
    {
        return sortBy switch
        {
            AuditoriaSortBy.Fecha => descending ? "FechaUtc DESC, Id DESC" : "FechaUtc ASC, Id ASC",
            AuditoriaSortBy.Usuario => descending ? "Username DESC, Id DESC" : "Username ASC, Id ASC",
            AuditoriaSortBy.Grupo => descending ? "Grupo DESC, Id DESC" : "Grupo ASC, Id ASC",
            AuditoriaSortBy.Accion => descending ? "Accion DESC, Id DESC" : "Accion ASC, Id ASC",
            AuditoriaSortBy.Entidad => descending ? "EntidadId DESC, Id DESC" : "EntidadId ASC, Id ASC",
            _ => throw new ArgumentOutOfRangeException(nameof(sortBy), sortBy, "La columna de ordenamiento de auditoría no es válida.")
        };
    }

    /// <summary>
    /// A null filter value becomes a NULL parameter, which disables its condition in FilterSql. The
    /// string parameters carry fixed sizes.
    /// </summary>
    private static DynamicParameters CrearParametros(AuditoriaFiltros filtros)
    {
        var parametros = new DynamicParameters();
        parametros.Add("FechaDesdeUtc", InicioUtc(filtros.FechaDesde), DbType.DateTime2);
        parametros.Add("FechaHastaUtcExclusiva", FinExclusivoUtc(filtros.FechaHasta), DbType.DateTime2);
        parametros.Add("Grupo", filtros.Grupo, DbType.String, size: 50);
        parametros.Add("Accion", filtros.Accion, DbType.String, size: 50);
        parametros.Add("EntidadId", filtros.EntidadId, DbType.String, size: 200);
        parametros.Add("Username", CrearPatronLike(filtros.Username), DbType.String, size: 202);
        return parametros;
    }

    /// <summary>
    /// Converts the day to the UTC instant at which it starts, as computed by
    /// AuditoriaZonaHoraria.InicioDelDiaUtc.
    /// </summary>
    private static DateTime? InicioUtc(DateOnly? fecha) =>
        fecha is null ? null : AuditoriaZonaHoraria.InicioDelDiaUtc(fecha.Value);

    /// <summary>
    /// For a day D, the bound is the start of D + 1, so all of D is included under the exclusive
    /// comparison. DateOnly.MaxValue has no next day and AddDays would throw, so it is treated as
    /// no upper bound.
    /// </summary>
    private static DateTime? FinExclusivoUtc(DateOnly? fecha)
    {
        if (fecha is null || fecha == DateOnly.MaxValue)
        {
            return null;
        }

        return AuditoriaZonaHoraria.InicioDelDiaUtc(fecha.Value.AddDays(1));
    }

    /// <summary>
    /// A null or blank name yields null, which turns the filter off. Otherwise the name becomes a
    /// contains match. For example, "a_b" turns into "%a\_b%", so the underscore is matched
    /// literally.
    /// </summary>
    private static string? CrearPatronLike(string? username)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return null;
        }

        // Se escapa primero el propio '\' (carácter de ESCAPE) y luego
        // %, _ y [, para que los literales del usuario no se vuelvan comodines.
        var escapado = username
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("%", "\\%", StringComparison.Ordinal)
            .Replace("_", "\\_", StringComparison.Ordinal)
            .Replace("[", "\\[", StringComparison.Ordinal);

        return $"%{escapado}%";
    }
}
