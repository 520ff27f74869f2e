/*
 * Lists the specialty catalog as DTOs, with no filter or paging.
 */
using Backoffice.Application.Catalogos;

namespace Backoffice.Application.Abstractions.Repositories;

public interface IEspecialidadRepository
{
    Task<IReadOnlyList<EspecialidadDto>> ListAsync(CancellationToken ct = default);
}
