/*
 * In-memory versions of the repositories that normally reach SQL Server, each keeping its rows in
 * a public collection that tests fill and read directly. Updates do nothing because callers change
 * the very objects the stores hand out, so the change is already stored. Inserts take one more
 * than the largest key, and queries apply only the filters the tests need. Audit ids are 1-based
 * positions in the list of recorded changes.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Auditoria;
using Backoffice.Application.Catalogos;
using Backoffice.Domain.AutoRegistros;
using Backoffice.Domain.Profesionales;
using Backoffice.Domain.Usuarios;

namespace Backoffice.API.Tests;

/// <summary>
/// In-memory implementations of the repositories that talk to SQL Server. The services change the
/// instances they read, so an update only has to keep the instance.
/// </summary>
public sealed class UsuariosEnMemoria : IBackofficeUserRepository
{
    /// <summary>
    /// Keyed by user id; InsertAsync keeps the key and the user's Id equal.
    /// </summary>
    public Dictionary<long, BackofficeUser> Items { get; } = [];

    /// <summary>
    /// The match is exact and case-sensitive; the first match in dictionary order wins.
    /// </summary>
    public Task<BackofficeUser?> GetByUsernameAsync(string username, CancellationToken ct = default) =>
        Task.FromResult(Items.Values.FirstOrDefault(u => u.Username == username));

    public Task<BackofficeUser?> GetByIdAsync(long id, CancellationToken ct = default) => Task.FromResult(Items.GetValueOrDefault(id));

    public Task<(IReadOnlyList<BackofficeUser> Items, int TotalCount)> GetPagedAsync(string? texto, bool? activo, int page, int pageSize,
        CancellationToken ct = default)
    {
        // texto is a case-sensitive substring of the username; activo is not applied.
        var items = Items.Values.Where(u => texto is null || u.Username.Contains(texto)).ToList();
        // The count is taken before paging, e.g. 25 matches with page 2 and pageSize 10 give items
        // 11 to 20 and TotalCount 25.
        return Task.FromResult<(IReadOnlyList<BackofficeUser>, int)>((items.Skip((page - 1) * pageSize).Take(pageSize).ToList(), items.Count));
    }

    public Task<long> InsertAsync(BackofficeUser user, CancellationToken ct = default)
    {
        // DefaultIfEmpty makes Max return 0 on an empty store, so the first id is 1; with keys 1
        // and 5 the next is 6.
        user.Id = Items.Keys.DefaultIfEmpty().Max() + 1;
        Items[user.Id] = user;
        return Task.FromResult(user.Id);
    }

    /// <summary>
    /// The caller has already changed the stored instance, so there is nothing to write.
    /// </summary>
    public Task UpdateAsync(BackofficeUser user, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Removing an unknown id is not an error.
    /// </summary>
    public Task DeleteAsync(long id, CancellationToken ct = default) => Task.FromResult(Items.Remove(id));
}

public sealed class AutoRegistrosEnMemoria : IAutoRegistroRepository
{
    public Dictionary<long, AutoRegistro> Items { get; } = [];

    public Task<(IReadOnlyList<AutoRegistro> Items, int Total)> GetAsync(AutoRegistroEstado? estado, string? texto, int page, int pageSize,
        string? sortBy = null, bool descending = true, CancellationToken ct = default)
    {
        // Only estado is applied; all matches come back at once, with Total equal to their count.
        var items = Items.Values.Where(a => estado is null || a.Estado == estado).ToList();
        return Task.FromResult<(IReadOnlyList<AutoRegistro>, int)>((items, items.Count));
    }

    public Task<AutoRegistro?> GetByIdAsync(long id, CancellationToken ct = default) => Task.FromResult(Items.GetValueOrDefault(id));

    public Task<long> InsertAsync(AutoRegistro a, CancellationToken ct = default)
    {
        a.Id = Items.Keys.DefaultIfEmpty().Max() + 1;
        Items[a.Id] = a;
        return Task.FromResult(a.Id);
    }

    public Task UpdateAsync(AutoRegistro a, CancellationToken ct = default) => Task.CompletedTask;
}

public sealed class ProfesionalesEnMemoria : IProfesionalRepository
{
    /// <summary>
    /// Keyed by EntityId, the key RegisterFromAutoRegistroAsync stores under.
    /// </summary>
    public Dictionary<string, Profesional> Items { get; } = [];

    public Task<(IReadOnlyList<Profesional> Items, int Total)> SearchAsync(string? texto, string? especialidad, bool? activo, string? dni,
        string? matricula, string? estadoRegistro, DateTime? fechaRegistro, string? sisa, string? eges, string? estadoProfesional,
        int page, int pageSize, CancellationToken ct = default)
    {
        // Only texto is applied, as a case-sensitive substring of NombreCompleto.
        var items = Items.Values.Where(p => texto is null || p.NombreCompleto.Contains(texto)).ToList();
        return Task.FromResult<(IReadOnlyList<Profesional>, int)>((items, items.Count));
    }

    /// <summary>
    /// An empty list for every input.
    /// </summary>
    public Task<IReadOnlyList<string>> BuscarDuplicadosAsync(string? dni, string? email, string? excluirEntityId = null,
        CancellationToken ct = default) => Task.FromResult<IReadOnlyList<string>>([]);

    public Task<Profesional?> GetByIdAsync(string entityId, CancellationToken ct = default) => Task.FromResult(Items.GetValueOrDefault(entityId));

    public Task UpdateAsync(Profesional profesional, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// The token holds '+', '/' and '=' so the mail has to URL-encode it.
    /// </summary>
    public Task<ResetTokenResult?> GenerarTokenResetAsync(string entityId, CancellationToken ct = default) =>
        Task.FromResult(Items[entityId].Email is { } email ? new ResetTokenResult(email, "tok+en/=") : null);

    /// <summary>
    /// An unknown entityId throws KeyNotFoundException. Activo is true only for exactly "ACTIVO".
    /// </summary>
    public Task SetEstadoProfesionalAsync(string entityId, string estado, CancellationToken ct = default)
    {
        Items[entityId].EstadoProfesional = estado;
        Items[entityId].Activo = estado == "ACTIVO";
        return Task.CompletedTask;
    }

    public Task<ProfesionalRegistroResult> RegisterFromAutoRegistroAsync(Profesional profesional, CancellationToken ct = default)
    {
        // Ids come from the current count, e.g. with two professionals stored the new one gets
        // EntRoleId 3 and EntityId "E3".
        profesional.EntRoleId = Items.Count + 1;
        profesional.EntityId = $"E{profesional.EntRoleId}";
        profesional.TieneClave = profesional.ClaveHash is not null;
        Items[profesional.EntityId] = profesional;
        return Task.FromResult(new ProfesionalRegistroResult(profesional.EntityId, profesional.EntRoleId));
    }
}

public sealed class AuditoriasEnMemoria : IAuditoriaRepository
{
    public List<AuditoriaCambio> Cambios { get; } = [];
    /// <summary>
    /// The filters of the last GetPagedAsync call, so tests can check what the service passed.
    /// </summary>
    public AuditoriaFiltros? Filtros { get; private set; }
    /// <summary>
    /// Row count of GetForExportAsync; 0 gives an empty export, and a negative value makes
    /// Enumerable.Range throw.
    /// </summary>
    public int FilasExportacion { get; set; } = 1;

    public Task InsertAsync(AuditoriaCambio cambio, CancellationToken ct = default)
    {
        Cambios.Add(cambio);
        return Task.CompletedTask;
    }

    public Task<(IReadOnlyList<AuditoriaDto> Items, int Total)> GetPagedAsync(AuditoriaFiltros filtros, CancellationToken ct = default)
    {
        Filtros = filtros;
        // Rows are numbered before the Grupo filter, so each keeps its position in Cambios and
        // GetByIdAsync finds it again. Fecha is the time of the query.
        var items = Cambios.Select((c, i) => new AuditoriaDto(i + 1, c.Username, DateTimeOffset.UtcNow, c.Grupo, c.Accion, c.EntidadId, c.Motivo))
            .Where(a => filtros.Grupo is null || a.Grupo == filtros.Grupo).ToList();
        return Task.FromResult<(IReadOnlyList<AuditoriaDto>, int)>((items, items.Count));
    }

    /// <summary>
    /// id 2 reads Cambios[1]; 0 or an id past the end gives null through ElementAtOrDefault.
    /// </summary>
    public Task<AuditoriaDetalleDto?> GetByIdAsync(long id, CancellationToken ct = default) =>
        Task.FromResult(Cambios.ElementAtOrDefault((int)id - 1) is { } c
            ? new AuditoriaDetalleDto(id, c.Username, DateTimeOffset.UtcNow, c.Grupo, c.Accion, c.EntidadId, c.Motivo, c.EstadoInicial, c.EstadoFinal)
            : null);

    /// <summary>
    /// The filters are ignored; every row is the same fixed entry, with its position as id.
    /// </summary>
    public Task<IReadOnlyList<AuditoriaExportacionDto>> GetForExportAsync(AuditoriaFiltros filtros, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AuditoriaExportacionDto>>(Enumerable.Range(1, FilasExportacion)
            .Select(i => new AuditoriaExportacionDto(i, DateTimeOffset.UtcNow, "ana", "Usuarios", "Crear", "7", null)).ToList());
}

public sealed class EspecialidadesEnMemoria : IEspecialidadRepository
{
    public Task<IReadOnlyList<EspecialidadDto>> ListAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<EspecialidadDto>>([new("12", "Cardiologia")]);
}
