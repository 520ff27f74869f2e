/*
 * Contract for storing audit changes and reading them back: insert one change, a filtered page
 * with its total, one entry's detail by id, and the filtered rows for export.
 */
using Backoffice.Application.Auditoria;

namespace Backoffice.Application.Abstractions.Repositories;

public interface IAuditoriaRepository
{
    Task InsertAsync(AuditoriaCambio cambio, CancellationToken ct = default);

    Task<(IReadOnlyList<AuditoriaDto> Items, int Total)> GetPagedAsync(
        AuditoriaFiltros filtros,
        CancellationToken ct = default);

    Task<AuditoriaDetalleDto?> GetByIdAsync(long id, CancellationToken ct = default);

    Task<IReadOnlyList<AuditoriaExportacionDto>> GetForExportAsync(
        AuditoriaFiltros filtros,
        CancellationToken ct = default);
}
