/*
 * Serves catalog lookups by passing repository data back inside a success Result.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Catalogos;

public sealed record EspecialidadDto(string Id, string Descripcion);

public sealed class CatalogosService(IEspecialidadRepository especialidadRepository)
{
    /// <summary>
    /// Copies the repository's sequence into a List; repository exceptions propagate, never
    /// becoming a failure Result.
    /// </summary>
    public async Task<Result<List<EspecialidadDto>>> ListEspecialidadesAsync(CancellationToken ct = default)
        => Result.Success((await especialidadRepository.ListAsync(ct)).ToList());
}
