/*
 * Checks AuditoriaService against AuditoriaFake. It covers how the service normalizes paging and
 * filters before querying, what it rejects without querying, and that a failed audit write only
 * counts a metric.
 */
using Backoffice.Application.Auditoria;

namespace Backoffice.Application.Tests;

public class AuditoriaServiceTests
{
    private readonly AuditoriaFake _repo = new();

    /// <summary>
    /// Page 0 and size 0 become page 1 and the default size of 50. Page -2 and size 500 become page
    /// 1 and the cap of 200. The blank group must reach the repository as null.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 1, 50)]
    [InlineData(-2, 500, 1, 200)]
    public async Task Get_AcotaLaPaginacion(int page, int pageSize, int paginaUsada, int tamanioUsado)
    {
        var result = await _repo.Service().GetAsync(new AuditoriaFiltros(Grupo: "  ", Page: page, PageSize: pageSize));

        Assert.Equal((paginaUsada, tamanioUsado), (result.Value.Page, result.Value.PageSize));
        Assert.Equal((paginaUsada, tamanioUsado, (string?)null), (_repo.UltimosFiltros!.Page, _repo.UltimosFiltros.PageSize, _repo.UltimosFiltros.Grupo));
    }

    [Fact]
    public async Task Get_OrdenaPorFechaDescendentePorDefecto()
    {
        await _repo.Service().GetAsync(new AuditoriaFiltros());

        Assert.Equal((AuditoriaSortBy.Fecha, true), (_repo.UltimosFiltros!.SortBy, _repo.UltimosFiltros.Descending));
        // The enum's default value is Fecha, so filters left unset sort by date.
        Assert.Equal(AuditoriaSortBy.Fecha, default(AuditoriaSortBy));
    }

    [Fact]
    public async Task Get_RechazaRangoInvertidoYOrdenDesconocido()
    {
        var service = _repo.Service();
        var desde = new DateOnly(2024, 5, 2);

        Assert.Equal(AuditoriaErrors.RangoFechasInvalido, (await service.GetAsync(new AuditoriaFiltros(desde, desde.AddDays(-1)))).Error);
        Assert.Equal(AuditoriaErrors.OrdenInvalido, (await service.GetAsync(new AuditoriaFiltros(SortBy: (AuditoriaSortBy)99))).Error);
        // Both invalid requests stop before the repository, which never records filters.
        Assert.Null(_repo.UltimosFiltros);
    }

    [Fact]
    public async Task Registrar_UnaFallaSoloCuentaLaMetrica()
    {
        _repo.FallarInsert = true;

        await _repo.Service().RegistrarAsync(new AuditoriaCambio("ana", "Usuarios", "Crear", "1", "<a/>", "<b/>"));

        // The fake's exception is swallowed: the call completes and one failure is counted.
        Assert.Equal(1, _repo.Fallas);
    }
}
