/*
 * Backs the service tests with dictionary and list stores that the tests read directly. Each store
 * hands back the same instances it was given. So changes a service makes to a loaded entity are
 * visible to the test whether or not an update call follows. Each fake also records something the
 * tests assert on: the last filters, failure and update counts, the duplicates it is told to
 * report, and the mail kinds sent. The fakes that assign ids derive them from the store's count
 * plus one.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.Auditoria;
using Backoffice.Domain.AutoRegistros;
using Backoffice.Domain.Profesionales;
using Backoffice.Domain.Usuarios;
using Microsoft.Extensions.Logging.Abstractions;

namespace Backoffice.Application.Tests;

/// <summary>
/// In-memory implementations of the interfaces the services depend on.
/// </summary>
internal sealed class AuditoriaFake : IAuditoriaRepository, IAuditoriaMetricas
{
    /// <summary>
    /// Audit entries kept in insertion order.
    /// </summary>
    public List<AuditoriaCambio> Cambios { get; } = [];
    /// <summary>
    /// Last filters passed to GetPagedAsync. Null means the service never queried.
    /// </summary>
    public AuditoriaFiltros? UltimosFiltros { get; private set; }
    /// <summary>
    /// When set, InsertAsync throws to simulate a failing store.
    /// </summary>
    public bool FallarInsert { get; set; }
    public int Fallas { get; private set; }

    /// <summary>
    /// Passes itself as both the repository and the metrics, so a failed insert inside the service
    /// is counted in Fallas.
    /// </summary>
    public AuditoriaService Service() => new(this, NullLogger<AuditoriaService>.Instance, this);

    public Task InsertAsync(AuditoriaCambio cambio, CancellationToken ct = default)
    {
        if (FallarInsert) throw new InvalidOperationException("db down");
        Cambios.Add(cambio);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records the filters and returns an empty page with a total of zero.
    /// </summary>
    public Task<(IReadOnlyList<AuditoriaDto> Items, int Total)> GetPagedAsync(AuditoriaFiltros filtros, CancellationToken ct = default)
    {
        UltimosFiltros = filtros;
        return Task.FromResult<(IReadOnlyList<AuditoriaDto>, int)>(([], 0));
    }

    public Task<AuditoriaDetalleDto?> GetByIdAsync(long id, CancellationToken ct = default) =>
        Task.FromResult<AuditoriaDetalleDto?>(null);

    public Task<IReadOnlyList<AuditoriaExportacionDto>> GetForExportAsync(AuditoriaFiltros filtros, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AuditoriaExportacionDto>>([]);

    public void IncrementarFallasRegistro() => Fallas++;
}

internal sealed class AutoRegistroRepositoryFake : IAutoRegistroRepository
{
    /// <summary>
    /// GetByIdAsync returns the stored objects as they are, so services change them in place.
    /// </summary>
    public Dictionary<long, AutoRegistro> Items { get; } = [];
    /// <summary>
    /// Counts UpdateAsync calls. Nothing else happens there, because the stored object is already
    /// the one the service edited.
    /// </summary>
    public int Updates { get; private set; }

    /// <summary>
    /// Ignores every filter, paging and sort argument and returns all records.
    /// </summary>
    public Task<(IReadOnlyList<AutoRegistro> Items, int Total)> GetAsync(AutoRegistroEstado? estado, string? texto, int page, int pageSize,
        string? sortBy = null, bool descending = true, CancellationToken ct = default) =>
        Task.FromResult<(IReadOnlyList<AutoRegistro>, int)>((Items.Values.ToList(), Items.Count));

    public Task<AutoRegistro?> GetByIdAsync(long id, CancellationToken ct = default) => Task.FromResult(Items.GetValueOrDefault(id));

    public Task<long> InsertAsync(AutoRegistro a, CancellationToken ct = default)
    {
        // Ids start at 1: an empty store gives 1 and one record gives 2.
        var id = Items.Count + 1L;
        Items[id] = a;
        return Task.FromResult(id);
    }

    public Task UpdateAsync(AutoRegistro a, CancellationToken ct = default)
    {
        Updates++;
        return Task.CompletedTask;
    }
}

internal sealed class ProfesionalRepositoryFake : IProfesionalRepository
{
    public Dictionary<string, Profesional> Items { get; } = [];
    /// <summary>
    /// Returned for any duplicate search, whatever its arguments. One entry makes every check
    /// report a duplicate.
    /// </summary>
    public List<string> Duplicados { get; } = [];

    /// <summary>
    /// Ignores every search criterion and the paging.
    /// </summary>
    public Task<(IReadOnlyList<Profesional> Items, int Total)> SearchAsync(string? texto, string? especialidad, bool? activo, string? dni,
        string? matricula, string? estadoRegistro, DateTime? fechaRegistro, string? sisa, string? eges, string? estadoProfesional,
        int page, int pageSize, CancellationToken ct = default) =>
        Task.FromResult<(IReadOnlyList<Profesional>, int)>((Items.Values.ToList(), Items.Count));

    public Task<IReadOnlyList<string>> BuscarDuplicadosAsync(string? dni, string? email, string? excluirEntityId = null, CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<string>>(Duplicados);

    public Task<Profesional?> GetByIdAsync(string entityId, CancellationToken ct = default) => Task.FromResult(Items.GetValueOrDefault(entityId));

    public Task UpdateAsync(Profesional profesional, CancellationToken ct = default) => Task.CompletedTask;

    public Task<ResetTokenResult?> GenerarTokenResetAsync(string entityId, CancellationToken ct = default) =>
        Task.FromResult<ResetTokenResult?>(null);

    /// <summary>
    /// Throws KeyNotFoundException for an unknown id. Activo is true only for the exact string
    /// ACTIVO, so BAJA or INACTIVO deactivate.
    /// </summary>
    public Task SetEstadoProfesionalAsync(string entityId, string estado, CancellationToken ct = default)
    {
        Items[entityId].EstadoProfesional = estado;
        Items[entityId].Activo = estado == "ACTIVO";
        return Task.CompletedTask;
    }

    public Task<ProfesionalRegistroResult> RegisterFromAutoRegistroAsync(Profesional profesional, CancellationToken ct = default)
    {
        // Uses E plus count plus one as the entity id, and the same number as the role id. With E1
        // already stored, the first registration gets E2 and 2.
        profesional.EntityId = $"E{Items.Count + 1}";
        profesional.EntRoleId = Items.Count + 1;
        Items[profesional.EntityId] = profesional;
        return Task.FromResult(new ProfesionalRegistroResult(profesional.EntityId, profesional.EntRoleId));
    }
}

internal sealed class UserRepositoryFake : IBackofficeUserRepository
{
    public Dictionary<long, BackofficeUser> Items { get; } = [];

    public Task<BackofficeUser?> GetByUsernameAsync(string username, CancellationToken ct = default) =>
        Task.FromResult(Items.Values.FirstOrDefault(u => u.Username == username));

    public Task<BackofficeUser?> GetByIdAsync(long id, CancellationToken ct = default) => Task.FromResult(Items.GetValueOrDefault(id));

    /// <summary>
    /// Pages with Skip((page - 1) * pageSize), so page 2 of size 10 skips 10 users. The total
    /// counts all users and ignores texto and activo.
    /// </summary>
    public Task<(IReadOnlyList<BackofficeUser> Items, int TotalCount)> GetPagedAsync(string? texto, bool? activo, int page, int pageSize,
        CancellationToken ct = default) =>
        Task.FromResult<(IReadOnlyList<BackofficeUser>, int)>((Items.Values.Skip((page - 1) * pageSize).Take(pageSize).ToList(), Items.Count));

    /// <summary>
    /// The id is count plus one, so after a test seeds key 1 itself, the next insert gets 2.
    /// </summary>
    public Task<long> InsertAsync(BackofficeUser user, CancellationToken ct = default)
    {
        var id = Items.Count + 1L;
        Items[id] = user;
        return Task.FromResult(id);
    }

    public Task UpdateAsync(BackofficeUser user, CancellationToken ct = default) => Task.CompletedTask;

    /// <summary>
    /// Removing an id that is not present does nothing.
    /// </summary>
    public Task DeleteAsync(long id, CancellationToken ct = default)
    {
        Items.Remove(id);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Implements both hasher interfaces with one reversible scheme. The hash is the password prefixed
/// with hash:, and Verify hashes the candidate and compares the strings.
/// </summary>
internal sealed class HasherFake : IPasswordHasher, IWebfeelPasswordHasher
{
    public string Hash(string password) => "hash:" + password;
    public bool Verify(string hashedPassword, string providedPassword) => hashedPassword == Hash(providedPassword);
}

internal sealed class EmailSenderFake : IEmailSender
{
    /// <summary>
    /// Keeps only the kind of each account-status mail, in sending order. Names, recipients and
    /// reason are dropped.
    /// </summary>
    public List<EstadoCuentaMail> Enviados { get; } = [];

    public Task EnviarEstadoCuentaAsync(string nombres, string apellidos, IReadOnlyList<string> destinatarios, EstadoCuentaMail estado,
        string? motivo, CancellationToken ct = default)
    {
        Enviados.Add(estado);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reports every reset mail as sent.
    /// </summary>
    public Task<bool> EnviarResetPasswordAsync(string nombres, string apellidos, string email, string token, CancellationToken ct = default) =>
        Task.FromResult(true);
}
