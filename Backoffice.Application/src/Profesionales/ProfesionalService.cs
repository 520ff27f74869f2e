/*
 * Reads, searches and changes professionals through the repository, and records an audit entry
 * after each successful change. Every mutating method normalizes the actor, loads the entity,
 * checks its preconditions, snapshots the prior state as a DTO, writes, re-reads and then audits
 * the before and after states. Failures come back as Result values carrying ProfesionalErrors
 * rather than exceptions. An audit is only written once the change has gone through, so an early
 * return leaves no audit entry.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.AutoRegistros;
using Backoffice.Application.Common;
using Backoffice.Application.Auditoria;
using Backoffice.Domain.Common.Primitives;
using Backoffice.Domain.Profesionales;

namespace Backoffice.Application.Profesionales;

public sealed class ProfesionalService
{
    private readonly IProfesionalRepository _profesionalRepository;
    private readonly IWebfeelPasswordHasher _passwordHasher;
    private readonly IEmailSender _emailSender;
    private readonly AuditoriaService _auditoriaService;

    public ProfesionalService(
        IProfesionalRepository profesionalRepository,
        IWebfeelPasswordHasher passwordHasher,
        IEmailSender emailSender,
        AuditoriaService auditoriaService)
    {
        _profesionalRepository = profesionalRepository;
        _passwordHasher = passwordHasher;
        _emailSender = emailSender;
        _auditoriaService = auditoriaService;
    }

    public async Task<Result<PagedResult<ProfesionalDto>>> SearchAsync(
        string? texto,
        string? especialidad,
        bool? activo,
        string? dni,
        string? matricula,
        string? estadoRegistro,
        DateTime? fechaRegistro,
        string? sisa,
        string? eges,
        string? estadoProfesional,
        int page,
        int pageSize,
        CancellationToken ct = default)
    {
        // Non-positive paging values fall back to defaults: page 0 becomes 1 and pageSize -5
        // becomes 50.
        page = page <= 0 ? 1 : page;
        pageSize = pageSize <= 0 ? 50 : pageSize;

        // The repository returns one page of entities plus the total match count, which the
        // PagedResult keeps alongside the paging values used.
        var (items, total) = await _profesionalRepository.SearchAsync(
            texto, especialidad, activo, dni, matricula, estadoRegistro, fechaRegistro, sisa, eges, estadoProfesional, page, pageSize, ct);
        return Result.Success(new PagedResult<ProfesionalDto>(
            items.Select(Map).ToList(), total, page, pageSize));
    }

    public async Task<Result<ProfesionalDto>> GetByIdAsync(string entityId, CancellationToken ct = default)
    {
        var item = await _profesionalRepository.GetByIdAsync(entityId, ct);
        return item is null ? Result.Failure<ProfesionalDto>(ProfesionalErrors.NoEncontrado(entityId)) : Result.Success(Map(item));
    }

    public async Task<Result<ProfesionalDto>> UpdateAsync(
        string entityId,
        ActualizarProfesionalRequest request,
        string actorUsername,
        CancellationToken ct = default)
    {
        actorUsername = AuditoriaActores.Normalizar(actorUsername);
        var item = await _profesionalRepository.GetByIdAsync(entityId, ct);
        if (item is null)
            return Result.Failure<ProfesionalDto>(ProfesionalErrors.NoEncontrado(entityId));

        // Validation runs before any field is assigned. If both the names and the numbers are
        // invalid, NombreInvalido is returned.
        if (!DatosProfesionalValidator.EsNombreValido(request.Nombres) ||
            !DatosProfesionalValidator.EsNombreValido(request.Apellidos))
            return Result.Failure<ProfesionalDto>(ProfesionalErrors.NombreInvalido);

        if (!DatosProfesionalValidator.EsNumeroValido(request.Dni) ||
            !DatosProfesionalValidator.EsNumeroValido(request.MatriculaNacionalNro) ||
            !DatosProfesionalValidator.EsNumeroValido(request.MatriculaProvincialNro))
            return Result.Failure<ProfesionalDto>(ProfesionalErrors.DatosNumericosInvalidos);

        // The audit's initial state is mapped here, before any field is assigned from the request.
        var estadoInicial = Map(item);
        // Every field is overwritten, so a null optional value in the request clears the stored
        // one. Cuit is assigned without checks.
        item.Nombres = request.Nombres;
        item.Apellidos = request.Apellidos;
        item.Dni = request.Dni;
        item.Cuit = request.Cuit;
        item.MatriculaNacionalNro = request.MatriculaNacionalNro;
        item.MatriculaProvincialNro = request.MatriculaProvincialNro;
        item.MatriculaTipo = request.MatriculaTipo;
        item.Email = request.Email;
        item.Celular = request.Celular;
        item.Sexo = request.Sexo;
        item.FechaNacimiento = request.FechaNacimiento;
        item.ProvinciaId = request.ProvinciaId;
        item.Especialidad = request.Especialidad;

        // La clave se actualiza solo si vino informada
        if (!string.IsNullOrWhiteSpace(request.Clave))
        {
            if (!ClaveProfesionalValidator.EsValida(request.Clave))
                return Result.Failure<ProfesionalDto>(ProfesionalErrors.ClaveInvalida);

            // Only the hash is kept on the entity, never the plain password.
            item.ClaveHash = _passwordHasher.Hash(request.Clave);
        }

        await _profesionalRepository.UpdateAsync(item, ct);
        // Re-reading after the write makes the returned and audited state match what the
        // repository holds. If the re-read finds nothing, the in-memory entity is used instead.
        var estadoFinal = Map(await _profesionalRepository.GetByIdAsync(entityId, ct) ?? item);
        await AuditarProfesionalAsync(actorUsername, "Modificar", entityId, estadoInicial, estadoFinal, ct);
        return Result.Success(estadoFinal);
    }

    public async Task<Result> EnviarResetPasswordAsync(
        string entityId,
        string actorUsername,
        CancellationToken ct = default)
    {
        actorUsername = AuditoriaActores.Normalizar(actorUsername);
        var item = await _profesionalRepository.GetByIdAsync(entityId, ct);
        if (item is null)
            return Result.Failure(ProfesionalErrors.NoEncontrado(entityId));

        // A professional without a stored password has no web user to reset, so no token is
        // requested.
        if (!item.TieneClave)
            return Result.Failure(ProfesionalErrors.SinUsuarioWeb);

        var estadoInicial = Map(item);
        var reset = await _profesionalRepository.GenerarTokenResetAsync(entityId, ct);
        if (reset is null)
            return Result.Failure(ProfesionalErrors.SinUsuarioWeb);

        // The mail goes to the address returned with the token, not to item.Email.
        var enviado = await _emailSender.EnviarResetPasswordAsync(
            item.Nombres,
            item.Apellidos,
            reset.Email,
            reset.Token,
            ct);

        // A delivery failure returns without auditing. The token generated above is not undone
        // here.
        if (!enviado)
            return Result.Failure(ProfesionalErrors.EmailResetNoEnviado);

        // The final state is re-read inside the audit callback, because this method never writes
        // the entity itself.
        await AuditarProfesionalReleidoAsync(actorUsername, "RestablecerClave", entityId, estadoInicial, ct);
        return Result.Success();
    }

    public async Task<Result<ProfesionalDto>> CambiarEstadoAsync(
        string entityId,
        string estado,
        string actorUsername,
        CancellationToken ct = default)
    {
        actorUsername = AuditoriaActores.Normalizar(actorUsername);
        // Normalizes the input so that " activo " becomes "ACTIVO", while null becomes an empty
        // string. The estado is checked before the entity is loaded, so an invalid estado is
        // reported even for an unknown id.
        var nuevo = estado?.Trim().ToUpperInvariant() ?? string.Empty;
        if (!EstadosProfesional.EsValido(nuevo))
            return Result.Failure<ProfesionalDto>(ProfesionalErrors.EstadoInvalido(estado));

        var item = await _profesionalRepository.GetByIdAsync(entityId, ct);
        if (item is null)
            return Result.Failure<ProfesionalDto>(ProfesionalErrors.NoEncontrado(entityId));

        // Rehabilitar implica revalidar unicidad: el DNI y el email no pueden quedar
        // en dos profesionales activos a la vez.
        if (nuevo == "ACTIVO")
        {
            var duplicados = await _profesionalRepository.BuscarDuplicadosAsync(
                item.Dni, item.Email, entityId, ct);
            if (duplicados.Count > 0)
                return Result.Failure<ProfesionalDto>(
                    ProfesionalErrors.RehabilitacionDuplicada(duplicados));
        }

        var estadoInicial = Map(item);
        // The state is written through a dedicated repository call rather than UpdateAsync, and
        // the entity is then re-read. A missing entity at that point yields NoEncontrado even
        // though the write was already issued.
        await _profesionalRepository.SetEstadoProfesionalAsync(entityId, nuevo, ct);
        var actualizado = await _profesionalRepository.GetByIdAsync(entityId, ct);
        if (actualizado is null)
            return Result.Failure<ProfesionalDto>(ProfesionalErrors.NoEncontrado(entityId));

        var estadoFinal = Map(actualizado);
        await AuditarProfesionalAsync(actorUsername, AccionPorEstado(nuevo), entityId, estadoInicial, estadoFinal, ct);
        return Result.Success(estadoFinal);
    }

    /// <summary>
    /// Passes a synchronous factory, since both states are already known when this is called.
    /// </summary>
    private Task AuditarProfesionalAsync(
        string actorUsername,
        string accion,
        string entityId,
        ProfesionalDto estadoInicial,
        ProfesionalDto estadoFinal,
        CancellationToken ct)
        => _auditoriaService.RegistrarAsync(
            () => CrearCambio(actorUsername, accion, entityId, estadoInicial, estadoFinal),
            ct);

    /// <summary>
    /// The factory receives the audit's own cancellation token and re-reads the entity with it. If
    /// the entity is gone, it throws InvalidOperationException instead of auditing a missing state.
    /// </summary>
    private Task AuditarProfesionalReleidoAsync(
        string actorUsername,
        string accion,
        string entityId,
        ProfesionalDto estadoInicial,
        CancellationToken ct)
        => _auditoriaService.RegistrarAsync(
            async auditCt => CrearCambio(
                actorUsername,
                accion,
                entityId,
                estadoInicial,
                Map(await _profesionalRepository.GetByIdAsync(entityId, auditCt)
                    ?? throw new InvalidOperationException(
                        $"No se pudo releer el profesional {entityId} para su auditoría."))),
            ct);

    /// <summary>
    /// Normalizes the actor again, so callers that skip normalization still audit a normalized
    /// name. Every entry is filed under the "Profesionales" module.
    /// </summary>
    private static AuditoriaCambio CrearCambio(
        string actorUsername,
        string accion,
        string entityId,
        ProfesionalDto estadoInicial,
        ProfesionalDto estadoFinal)
        => new(AuditoriaActores.Normalizar(actorUsername), "Profesionales", accion, entityId,
            AuditoriaEstadoFactory.Crear(estadoInicial), AuditoriaEstadoFactory.Crear(estadoFinal));

    /// <summary>
    /// Maps a normalized estado to its audit action name, for example BAJA to DarDeBaja. Any other
    /// value throws.
    /// </summary>
    private static string AccionPorEstado(string estado) => estado switch
    {
        "ACTIVO" => "Activar",
        "INACTIVO" => "Desactivar",
        "BAJA" => "DarDeBaja",
        _ => throw new ArgumentOutOfRangeException(nameof(estado), estado, null)
    };
    /// <summary>
    /// The single mapping point used for results and audit snapshots alike.
    /// </summary>
    private static ProfesionalDto Map(Profesional profesional) => ProfesionalDtoMapper.Map(profesional);
}
