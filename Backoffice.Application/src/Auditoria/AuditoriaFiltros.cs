/*
 * Holds query filters for audit listings and exports, with defaults kept as constants so the
 * record's optional parameters and Normalizar share them; Normalizar returns a trimmed, clamped
 * copy.
 */
namespace Backoffice.Application.Auditoria;

public sealed record AuditoriaFiltros(
    DateOnly? FechaDesde = null,
    DateOnly? FechaHasta = null,
    string? Grupo = null,
    string? Accion = null,
    string? Username = null,
    int Page = AuditoriaFiltros.DefaultPage,
    int PageSize = AuditoriaFiltros.DefaultPageSize,
    AuditoriaSortBy SortBy = AuditoriaFiltros.DefaultSortBy,
    bool Descending = AuditoriaFiltros.DefaultDescending,
    string? EntidadId = null)
{
    public const int DefaultPage = 1;
    public const int DefaultPageSize = 50;
    public const int MaxPageSize = 200;
    public const AuditoriaSortBy DefaultSortBy = AuditoriaSortBy.Fecha;
    public const bool DefaultDescending = true;

    /// <summary>
    /// Example: Page 0, PageSize 500 and Grupo "  x " become Page 1, PageSize 200 and Grupo "x"; a
    /// negative PageSize becomes 50. Dates and SortBy are left unchanged here.
    /// </summary>
    public AuditoriaFiltros Normalizar()
    {
        return this with
        {
            Grupo = NormalizarTexto(Grupo),
            Accion = NormalizarTexto(Accion),
            Username = NormalizarTexto(Username),
            EntidadId = NormalizarTexto(EntidadId),
            Page = Page <= 0 ? DefaultPage : Page,
            PageSize = PageSize <= 0 ? DefaultPageSize : Math.Min(PageSize, MaxPageSize)
        };
    }

    /// <summary>
    /// Empty or whitespace-only text becomes null, so it counts as no filter.
    /// </summary>
    private static string? NormalizarTexto(string? valor) =>
        string.IsNullOrWhiteSpace(valor) ? null : valor.Trim();
}
