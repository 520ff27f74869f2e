/*
 * Serves audit queries and records audit changes. Reads normalize the filters, reject an inverted
 * date range or an undefined sort field, then delegate to IAuditoriaRepository; exports are also
 * refused past a row cap. Writes are best-effort: each RegistrarAsync overload catches any
 * exception from building or inserting the change, and an oversized snapshot is dropped, both only
 * counted in metrics and logged as critical so the caller's operation carries on.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Common;
using Backoffice.Domain.Common.Primitives;
using Microsoft.Extensions.Logging;

namespace Backoffice.Application.Auditoria;

public sealed class AuditoriaService
{
    /// <summary>
    /// An export above this many rows fails as a whole instead of being truncated.
    /// </summary>
    private const int MaxExportRows = 30000;
    /// <summary>
    /// 256 KiB, counted as UTF-8 bytes of each snapshot string rather than characters.
    /// </summary>
    private const int MaxSnapshotBytes = 262144;

    private readonly IAuditoriaRepository _auditoriaRepository;
    private readonly ILogger<AuditoriaService> _logger;
    private readonly IAuditoriaMetricas _metricas;

    public AuditoriaService(
        IAuditoriaRepository auditoriaRepository,
        ILogger<AuditoriaService> logger,
        IAuditoriaMetricas metricas)
    {
        _auditoriaRepository = auditoriaRepository;
        _logger = logger;
        _metricas = metricas;
    }

    public async Task<Result<PagedResult<AuditoriaDto>>> GetAsync(
        AuditoriaFiltros filtros,
        CancellationToken ct = default)
    {
        var filtrosNormalizados = filtros.Normalizar();
        var validacion = Validar(filtrosNormalizados);
        if (validacion != Error.None)
            return Result.Failure<PagedResult<AuditoriaDto>>(validacion);

        // The result echoes the normalized paging, so a requested PageSize of 500 reports 200.
        var (items, totalCount) = await _auditoriaRepository.GetPagedAsync(filtrosNormalizados, ct);
        return Result.Success(new PagedResult<AuditoriaDto>(
            items,
            totalCount,
            filtrosNormalizados.Page,
            filtrosNormalizados.PageSize));
    }

    public async Task<Result<AuditoriaDetalleDto>> GetByIdAsync(long id, CancellationToken ct = default)
    {
        var dto = await _auditoriaRepository.GetByIdAsync(id, ct);
        return dto is null
            ? Result.Failure<AuditoriaDetalleDto>(AuditoriaErrors.NoEncontrada(id))
            : Result.Success(dto);
    }

    public async Task<Result<IReadOnlyList<AuditoriaExportacionDto>>> GetForExportAsync(
        AuditoriaFiltros filtros,
        CancellationToken ct = default)
    {
        var filtrosNormalizados = filtros.Normalizar();
        var validacion = Validar(filtrosNormalizados);
        if (validacion != Error.None)
            return Result.Failure<IReadOnlyList<AuditoriaExportacionDto>>(validacion);

        // The cap is checked only after the repository has loaded every matching row.
        var items = await _auditoriaRepository.GetForExportAsync(filtrosNormalizados, ct);
        return items.Count > MaxExportRows
            ? Result.Failure<IReadOnlyList<AuditoriaExportacionDto>>(AuditoriaErrors.LimiteExportacionExcedido)
            : Result.Success(items);
    }

    public Task RegistrarAsync(AuditoriaCambio cambio, CancellationToken ct = default) =>
        RegistrarAsync(() => cambio, ct);

    /// <summary>
    /// The factory runs inside the try, so an exception while building the change is swallowed as
    /// well.
    /// </summary>
    public async Task RegistrarAsync(Func<AuditoriaCambio> crearCambio, CancellationToken ct = default)
    {
        try
        {
            var cambio = crearCambio();
            await InsertarValidadoAsync(cambio, ct);
        }
        catch (Exception ex)
        {
            RegistrarFallaCritica(ex);
        }
    }

    /// <summary>
    /// The factory receives the same token; a cancellation exception is caught and logged like any
    /// other failure.
    /// </summary>
    public async Task RegistrarAsync(
        Func<CancellationToken, Task<AuditoriaCambio>> crearCambio,
        CancellationToken ct = default)
    {
        try
        {
            var cambio = await crearCambio(ct);
            await InsertarValidadoAsync(cambio, ct);
        }
        catch (Exception ex)
        {
            RegistrarFallaCritica(ex);
        }
    }

    private async Task InsertarValidadoAsync(AuditoriaCambio cambio, CancellationToken ct)
    {
        // Either snapshot over the limit skips the insert entirely; null snapshots pass.
        if (ExcedeLimite(cambio.EstadoInicial) || ExcedeLimite(cambio.EstadoFinal))
        {
            RegistrarFallaCritica("SnapshotSizeLimit");
            return;
        }

        await _auditoriaRepository.InsertAsync(cambio, ct);
    }

    /// <summary>
    /// Only the exception's type name reaches the log, falling back to "Exception" when FullName is
    /// null.
    /// </summary>
    private void RegistrarFallaCritica(Exception exception) =>
        RegistrarFallaCritica(exception.GetType().FullName ?? nameof(Exception));

    /// <summary>
    /// Each step has its own empty catch so a failing metric or logger cannot throw out of this
    /// fallback path.
    /// </summary>
    private void RegistrarFallaCritica(string tipoFalla)
    {
        try { _metricas.IncrementarFallasRegistro(); }
        catch { }

        try
        {
            _logger.LogCritical(
                "No se pudo registrar una auditoría. TipoFalla: {TipoFalla}. La operación funcional no será afectada.",
                tipoFalla);
        }
        catch { }
    }

    /// <summary>
    /// Example: 100,000 two-byte characters are 200,000 bytes and pass; 150,000 are 300,000 bytes
    /// and exceed.
    /// </summary>
    private static bool ExcedeLimite(string? estado) =>
        estado is not null && System.Text.Encoding.UTF8.GetByteCount(estado) > MaxSnapshotBytes;

    private static Error Validar(AuditoriaFiltros filtros)
    {
        if (filtros.FechaDesde.HasValue
            && filtros.FechaHasta.HasValue
            && filtros.FechaDesde.Value > filtros.FechaHasta.Value)
            return AuditoriaErrors.RangoFechasInvalido;

        // Catches numeric values cast to AuditoriaSortBy that match no named member.
        return Enum.IsDefined(filtros.SortBy)
            ? Error.None
            : AuditoriaErrors.OrdenInvalido;
    }
}
