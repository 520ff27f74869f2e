/*
 * Manages backoffice users over the user repository: reads map entities to UsuarioDto, and each
 * write loads or builds the entity, persists it, then hands a before and after UsuarioDto snapshot
 * to AuditoriaService. Expected failures such as missing fields, a taken username or an unknown id
 * come back as Result errors from UsuarioErrors. Passwords are hashed by IPasswordHasher before
 * storage, and the snapshots carry neither password nor hash.
 */
using System.Globalization;
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.Auditoria;
using Backoffice.Application.Common;
using Backoffice.Domain.Common.Primitives;
using Backoffice.Domain.Usuarios;

namespace Backoffice.Application.Usuarios;

/// <summary>
/// Alta, baja y modificación de los usuarios del backoffice. Toda escritura queda auditada en el
/// grupo "Usuarios".
/// </summary>
public sealed class UsuarioService
{
    private readonly IBackofficeUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly AuditoriaService _auditoriaService;

    public UsuarioService(
        IBackofficeUserRepository userRepository,
        IPasswordHasher passwordHasher,
        AuditoriaService auditoriaService)
    {
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _auditoriaService = auditoriaService;
    }

    public async Task<Result<PagedResult<UsuarioDto>>> GetAsync(
        string? texto,
        bool? activo,
        int page,
        int pageSize,
        CancellationToken ct = default)
    {
        // Non-positive paging values fall back to page 1 and 20 items, as in the other listings.
        page = page <= 0 ? 1 : page;
        pageSize = pageSize <= 0 ? 20 : pageSize;

        // The normalized page and size are echoed into PagedResult, so the client sees the values
        // actually used, e.g. page 0 comes back as 1.
        var (items, totalCount) = await _userRepository.GetPagedAsync(texto, activo, page, pageSize, ct);
        return Result.Success(new PagedResult<UsuarioDto>(items.Select(Map).ToList(), totalCount, page, pageSize));
    }

    public async Task<Result<UsuarioDto>> GetByIdAsync(long id, CancellationToken ct = default)
    {
        var user = await _userRepository.GetByIdAsync(id, ct);
        return user is null
            ? Result.Failure<UsuarioDto>(UsuarioErrors.NoEncontrado(id))
            : Result.Success(Map(user));
    }

    public async Task<Result<UsuarioDto>> CreateAsync(
        CrearUsuarioRequest request,
        string? actorUsername,
        CancellationToken ct = default)
    {
        // Normalized before the checks so the audit entry of this call uses the same actor name.
        actorUsername = AuditoriaActores.Normalizar(actorUsername);
        // Whitespace-only values count as missing, giving a 400 before the repository is touched.
        if (string.IsNullOrWhiteSpace(request.Username)
            || string.IsNullOrWhiteSpace(request.Password)
            || string.IsNullOrWhiteSpace(request.RoleCode))
            return Result.Failure<UsuarioDto>(UsuarioErrors.DatosRequeridos);

        // Trimmed before lookup and insert, so ' ana ' is checked and stored as 'ana'; the
        // password is hashed untrimmed.
        var username = request.Username.Trim();
        if (await _userRepository.GetByUsernameAsync(username, ct) is not null)
            return Result.Failure<UsuarioDto>(UsuarioErrors.UsernameDuplicado(username));

        // RoleId stays unset because the repository resolves the role from the trimmed RoleCode.
        var user = new BackofficeUser
        {
            Username = username,
            PasswordHash = _passwordHasher.Hash(request.Password),
            Activo = request.Activo,
            FechaCreacion = DateTime.UtcNow,
            RoleCode = request.RoleCode.Trim()
        };
        // The new id is copied back so the returned DTO and the audit entry point at the inserted
        // row.
        user.Id = await _userRepository.InsertAsync(user, ct);

        var estadoFinal = Map(user);
        await AuditarAsync(actorUsername, "Crear", user.Id, null, estadoFinal, ct);
        return Result.Success(estadoFinal);
    }

    public async Task<Result<UsuarioDto>> UpdateAsync(
        long id,
        ActualizarUsuarioRequest request,
        string? actorUsername,
        CancellationToken ct = default)
    {
        actorUsername = AuditoriaActores.Normalizar(actorUsername);
        var user = await _userRepository.GetByIdAsync(id, ct);
        if (user is null)
            return Result.Failure<UsuarioDto>(UsuarioErrors.NoEncontrado(id));

        // Taken before any change, since user is mutated in place below and Map copies the values
        // into a separate record.
        var estadoInicial = Map(user);
        // A blank password keeps the stored hash; Activo is overwritten on every call, and
        // username and role are never touched.
        if (!string.IsNullOrWhiteSpace(request.Password))
            user.PasswordHash = _passwordHasher.Hash(request.Password);
        user.Activo = request.Activo;
        user.FechaModificacion = DateTime.UtcNow;

        await _userRepository.UpdateAsync(user, ct);
        var estadoFinal = Map(user);
        // The snapshots hold no password, so a password-only change audits two equal states.
        await AuditarAsync(actorUsername, "Modificar", user.Id, estadoInicial, estadoFinal, ct);
        return Result.Success(estadoFinal);
    }

    public async Task<Result> DeleteAsync(long id, string? actorUsername, CancellationToken ct = default)
    {
        actorUsername = AuditoriaActores.Normalizar(actorUsername);
        // Loaded first so an unknown id is a 404 and the audit can record the removed user's last
        // state.
        var user = await _userRepository.GetByIdAsync(id, ct);
        if (user is null)
            return Result.Failure(UsuarioErrors.NoEncontrado(id));

        await _userRepository.DeleteAsync(id, ct);
        await AuditarAsync(actorUsername, "Eliminar", id, Map(user), null, ct);
        return Result.Success();
    }

    /// <summary>
    /// A missing state (before a creation, after a deletion) is stored as null.
    /// </summary>
    private Task AuditarAsync(
        string actorUsername,
        string accion,
        long id,
        UsuarioDto? estadoInicial,
        UsuarioDto? estadoFinal,
        CancellationToken ct)
        => _auditoriaService.RegistrarAsync(() => new AuditoriaCambio(
            AuditoriaActores.Normalizar(actorUsername),
            "Usuarios",
            accion,
            id.ToString(CultureInfo.InvariantCulture),
            estadoInicial is null ? null! : AuditoriaEstadoFactory.Crear(estadoInicial),
            estadoFinal is null ? null! : AuditoriaEstadoFactory.Crear(estadoFinal)), ct);

    /// <summary>
    /// PasswordHash, RoleId and FechaModificacion are left out of the snapshot used for both
    /// responses and audits.
    /// </summary>
    private static UsuarioDto Map(BackofficeUser user) =>
        new(user.Id, user.Username, user.Activo, user.FechaCreacion, user.RoleCode);
}
