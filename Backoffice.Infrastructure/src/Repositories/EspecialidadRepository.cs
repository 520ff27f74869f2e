/*
 * Lists specialties as id and description pairs, read through a synchronous repository and
 * returned as an already completed task. Entries with a blank description are dropped, and the
 * rest are sorted by description, ignoring case under the current culture.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Catalogos;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;

namespace Backoffice.Infrastructure.Repositories;

internal sealed class EspecialidadRepository : IEspecialidadRepository
{
    public Task<IReadOnlyList<EspecialidadDto>> ListAsync(CancellationToken ct = default)
    {
        // The context is disposed when the method returns, so the query is materialized with
        // ToList before that.
        using var db = new DBContext();
        var repo = new WebfeelRepository(db);
        var items = repo.Especialidades.GetAll()
            .Select(e => new EspecialidadDto(e.EntRoleID.ToString(), e.Description ?? string.Empty))
            .Where(e => !string.IsNullOrWhiteSpace(e.Descripcion))
            .OrderBy(e => e.Descripcion, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        return Task.FromResult<IReadOnlyList<EspecialidadDto>>(items);
    }
}
