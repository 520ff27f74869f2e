/*
 * Runs the self-registration workflow: paged listing and lookup, ingestion of a submitted request,
 * manual approval or rejection, and reprocessing of pending cases against the SISA/EGES validator.
 * Each operation that changes state loads or builds an AutoRegistro and changes it in memory. It
 * then persists it through the repository, writes an audit entry comparing DTO snapshots taken
 * before and after, and sends a status email. Every approval path goes through
 * RegistrarProfesionalAsync, which inserts the professional first and only afterwards marks the
 * request Aprobado. Validation, lookup and state errors are returned as Result failures rather
 * than thrown.
 */
using System.Globalization;
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.Auditoria;
using Backoffice.Application.Common;
using Backoffice.Application.Profesionales;
using Backoffice.Domain.AutoRegistros;
using Backoffice.Domain.Common.Primitives;
using Microsoft.Extensions.Logging;

namespace Backoffice.Application.AutoRegistros;

/// <summary>
/// Casos de uso del módulo de auto-registro: consulta paginada, ingesta desde la
/// publicación, aprobación o rechazo, y reproceso SISA/EGES para los Pendientes.
/// </summary>
public sealed class AutoRegistroService
{
    /// <summary>
    /// Collaborators injected through the constructor; all are readonly and never reassigned
    /// afterwards.
    /// </summary>
    private readonly IAutoRegistroRepository _repository;
    private readonly IProfesionalRepository _profesionalRepository;
    private readonly ISisaEgesValidator _sisaEgesValidator;
    private readonly IWebfeelPasswordHasher _passwordHasher;
    private readonly IEmailSender _email;
    private readonly AuditoriaService _auditoria;
    private readonly ILogger<AutoRegistroService> _logger;

    public AutoRegistroService(
        IAutoRegistroRepository autoRegistroRepository,
        IProfesionalRepository profesionalRepository,
        ISisaEgesValidator sisaEgesValidator,
        IWebfeelPasswordHasher passwordHasher,
        IEmailSender emailSender,
        AuditoriaService auditoriaService,
        ILogger<AutoRegistroService> logger)
    {
        _repository = autoRegistroRepository;
        _profesionalRepository = profesionalRepository;
        _sisaEgesValidator = sisaEgesValidator;
        _passwordHasher = passwordHasher;
        _email = emailSender;
        _auditoria = auditoriaService;
        _logger = logger;
    }

    public async Task<Result<PagedResult<AutoRegistroDto>>> GetAsync(
        AutoRegistroEstado? estado,
        string? texto,
        int page,
        int pageSize,
        string? sortBy = null,
        bool descending = true,
        CancellationToken ct = default)
    {
        // A page below 1 becomes 1 and a page size below 1 becomes 20. For example, page=0 and
        // pageSize=-5 query page 1 with 20 rows, and these corrected values, not the raw
        // arguments, are echoed back in the PagedResult. There is no upper bound on the size.
        var currentPage = page <= 0 ? 1 : page;
        var size = pageSize <= 0 ? 20 : pageSize;

        // The repository applies filtering, sorting and paging; the total it reports is passed
        // unchanged into the PagedResult.
        var (items, total) = await _repository.GetAsync(estado, texto, currentPage, size, sortBy, descending, ct);
        var mapped = items.Select(Map).ToList();

        return Result.Success(new PagedResult<AutoRegistroDto>(mapped, total, currentPage, size));
    }

    public async Task<Result<AutoRegistroDto>> GetByIdAsync(long id, CancellationToken ct = default)
    {
        var item = await _repository.GetByIdAsync(id, ct);
        // A missing id is reported as a NoEncontrado failure carrying that id, not as an
        // exception.
        return item is null
            ? Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NoEncontrado(id))
            : Result.Success(Map(item));
    }

    /// <summary>
    /// Recibe la "matrícula digital" publicada por Calvitec. Valida unicidad, intenta la
    /// validación en línea SISA/EGES y, si ambos pasan, lo aprueba y registra el
    /// profesional; si quedan pendientes o alguno falla, el caso queda en 'Pendiente' para
    /// la revisión manual. Devuelve el registro resultante.
    /// </summary>
    public async Task<Result<AutoRegistroDto>> IngestaAsync(
        IngestaAutoRegistroRequest request,
        string? actorUsername,
        CancellationToken ct = default)
    {
        // The normalized actor is reused as revisadoPor for an automatic approval and in every
        // audit entry written by this call.
        actorUsername = AuditoriaActores.Normalizar(actorUsername);

        // Logged before any validation, so submissions that are rejected below still leave a
        // trace.
        _logger.LogInformation(
            "Ingesta RECIBIDA: Nombre='{Nombre} {Apellido}' DNI={Dni} Email={Email} MN={MN} MP={MP} Sexo={Sexo}",
            request.Nombres, request.Apellidos, request.Dni, request.Email,
            request.MatriculaNacionalNro, request.MatriculaProvincialNro, request.Sexo);

        // The checks run in a fixed order and stop at the first failure, so a request with a blank
        // name and a bad DNI reports only NombreRequerido. Nothing is persisted, audited or
        // emailed on any of these rejections.
        if (string.IsNullOrWhiteSpace(request.Nombres) || string.IsNullOrWhiteSpace(request.Apellidos))
        {
            _logger.LogWarning("Ingesta RECHAZADA: Nombres/Apellidos requeridos.");
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NombreRequerido);
        }

        if (!DatosProfesionalValidator.EsNombreValido(request.Nombres) ||
            !DatosProfesionalValidator.EsNombreValido(request.Apellidos))
        {
            _logger.LogWarning("Ingesta RECHAZADA: Nombres/Apellidos con formato inválido.");
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NombreInvalido);
        }

        if (!DatosProfesionalValidator.EsNumeroValido(request.Dni) ||
            !DatosProfesionalValidator.EsNumeroValido(request.MatriculaNacionalNro) ||
            !DatosProfesionalValidator.EsNumeroValido(request.MatriculaProvincialNro))
        {
            _logger.LogWarning("Ingesta RECHAZADA: DNI/matrículas con formato inválido.");
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.DatosNumericosInvalidos);
        }

        if (string.IsNullOrWhiteSpace(request.Sexo))
        {
            _logger.LogWarning("Ingesta RECHAZADA: Sexo requerido.");
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.SexoRequerido);
        }

        if (!ClaveProfesionalValidator.EsValida(request.Clave))
        {
            _logger.LogWarning("Ingesta RECHAZADA: clave inválida.");
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.ClaveInvalida);
        }

        // An existing professional with the same DNI or email aborts the ingestion before any
        // write; the failure lists every collision found.
        IReadOnlyList<string> duplicados =
            await _profesionalRepository.BuscarDuplicadosAsync(request.Dni, request.Email, null, ct);
        if (duplicados.Count > 0)
        {
            _logger.LogInformation(
                "Ingesta RECHAZADA por duplicados: {Duplicados}",
                string.Join(", ", duplicados));
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.DatosDuplicados(duplicados));
        }

        // The new entity starts Pendiente with both flags false. Names are trimmed, but DNI,
        // matrículas and the other fields are stored as received. A blank key yields a null hash
        // instead of hashing an empty value.
        var entity = new AutoRegistro
        {
            Nombres = request.Nombres.Trim(),
            Apellidos = request.Apellidos.Trim(),
            Dni = request.Dni,
            Cuit = request.Cuit,
            MatriculaNacionalNro = request.MatriculaNacionalNro,
            MatriculaProvincialNro = request.MatriculaProvincialNro,
            MatriculaTipo = request.MatriculaTipo,
            IdProfesionalEges = request.IdProfesionalEges,
            CodProfesionalSisa = request.CodProfesionalSisa,
            ClaveHash = string.IsNullOrWhiteSpace(request.Clave) ? null : _passwordHasher.Hash(request.Clave!),
            Email = request.Email,
            Celular = request.Celular,
            Sexo = request.Sexo,
            FechaNacimiento = request.FechaNacimiento,
            ProvinciaId = request.ProvinciaId,
            Especialidad = request.Especialidad,
            SisaOk = false,
            EgesOk = false,
            Estado = AutoRegistroEstado.Pendiente,
            FechaSolicitud = DateTime.UtcNow
        };

        // A null result leaves both flags false, so the case stays Pendiente. A non-null result
        // overwrites both flags and fills the SISA/EGES identifiers only when the validator
        // returned them. It also clears both auxiliary matrículas.
        var validacion = await _sisaEgesValidator.ValidarAsync(entity, ct);
        if (validacion is not null)
        {
            entity.SisaOk = validacion.SisaOk;
            entity.EgesOk = validacion.EgesOk;
            if (validacion.CodProfesionalSisa is not null) entity.CodProfesionalSisa = validacion.CodProfesionalSisa;
            if (validacion.IdProfesionalEges is not null) entity.IdProfesionalEges = validacion.IdProfesionalEges;
            entity.MatriculaNacionalAuxiliar = null;
            entity.MatriculaProvincialAuxiliar = null;
        }

        // Queda en Pendiente hasta que el validador en línea confirme SISA + EGES (si
        // ambos pasan, se aprueba solo).
        _logger.LogInformation(
            "Ingesta VALIDADA: SisaOk={SisaOk} EgesOk={EgesOk} (validador {Validador}).",
            entity.SisaOk, entity.EgesOk, validacion is null ? "sin-resultado" : "ok");

        // Inserción y actualización son operaciones independientes. Si el insert
        // queda OK pero falla un paso posterior, el caso persiste como Pendiente
        // y se puede retomar reprocesándolo.
        var id = await _repository.InsertAsync(entity, ct);
        // The id assigned by the repository is copied onto the entity before mapping, so the audit
        // entry and any later update target the inserted row.
        entity.Id = id;
        var estadoCreado = Map(entity);
        // Creation is audited with no initial state. estadoCreado is kept as the before-snapshot
        // for the automatic approval audit.
        await AuditarAutoRegistroAsync(actorUsername, "Crear", entity.Id, null, estadoCreado, ct);

        // Automatic approval needs both flags. For example, SisaOk=true with EgesOk=false leaves
        // the record Pendiente, and the email sent below is EnRevision.
        var aprobado = entity.SisaOk && entity.EgesOk;
        if (aprobado)
        {
            // Reutilizamos el flujo de aprobación: crea el profesional y cierra el caso.
            await RegistrarProfesionalAsync(
                entity,
                estadoRegistro: "AUTOMATICO",
                revisadoPor: actorUsername,
                observaciones: null,
                ct);
            // Written only after RegistrarProfesionalAsync has set Aprobado on the same instance,
            // so the diff runs from the freshly created Pendiente snapshot to the approved one.
            await AuditarAutoRegistroAsync(
                actorUsername,
                "Procesar",
                entity.Id,
                estadoCreado,
                Map(entity),
                ct);
        }

        _logger.LogInformation(
            "Ingesta OK: AutoRegistro Id={Id} Estado={Estado} (aprobado={Aprobado}).",
            entity.Id, aprobado ? "Aprobado" : "Pendiente", aprobado);

        // The email goes out only after the insert and the audits; an outcome that is still
        // pending maps to EnRevision.
        await NotificarEstadoAsync(
            entity,
            aprobado ? EstadoCuentaMail.Aprobado : EstadoCuentaMail.EnRevision,
            motivo: null, ct);

        return Result.Success(Map(entity));
    }

    /// <summary>
    /// Avisa al profesional por correo sobre el estado de su registro. Si no tiene email,
    /// se delega el envío sin destinatarios.
    /// </summary>
    private Task NotificarEstadoAsync(
        AutoRegistro item,
        EstadoCuentaMail estado,
        string? motivo,
        CancellationToken ct)
    {
        var direcciones = string.IsNullOrWhiteSpace(item.Email)
            ? Array.Empty<string>()
            : new[] { item.Email! };
        return _email.EnviarEstadoCuentaAsync(item.Nombres, item.Apellidos, direcciones, estado, motivo, ct);
    }

    /// <summary>
    /// Aprueba una solicitud pendiente: registra el profesional en <c>profesionales</c>
    /// desde los datos del auto-registro y lo marca como revisado.
    /// </summary>
    public async Task<Result<AutoRegistroDto>> AprobarAsync(
        long id, string? revisadoPor, string? observaciones, CancellationToken ct = default)
    {
        revisadoPor = AuditoriaActores.Normalizar(revisadoPor);

        var item = await _repository.GetByIdAsync(id, ct);
        if (item is null) return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NoEncontrado(id));
        // Only Pendiente records can be approved. Unlike automatic approval, a manual one requires
        // only EgesOk, so SisaOk may still be false here.
        if (item.Estado != AutoRegistroEstado.Pendiente)
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NoPendiente);
        if (!item.EgesOk)
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.EgesNoValido);

        // The snapshot is taken before RegistrarProfesionalAsync changes this same instance;
        // mapping afterwards yields the Aprobado state for the audit.
        var estadoInicial = Map(item);
        await RegistrarProfesionalAsync(item, "REVISADO", revisadoPor, observaciones, ct);
        var estadoFinal = Map(item);
        await AuditarAutoRegistroAsync(revisadoPor, "Registrar", item.Id, estadoInicial, estadoFinal, ct);

        await NotificarEstadoAsync(item, EstadoCuentaMail.Aprobado, motivo: null, ct);

        return Result.Success(Map(item));
    }

    /// <summary>
    /// Rechaza una solicitud pendiente, registrando el motivo en las observaciones.
    /// </summary>
    public async Task<Result<AutoRegistroDto>> RechazarAsync(
        long id, string? revisadoPor, string? observaciones, CancellationToken ct = default)
    {
        revisadoPor = AuditoriaActores.Normalizar(revisadoPor);

        var item = await _repository.GetByIdAsync(id, ct);
        if (item is null) return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NoEncontrado(id));
        if (item.Estado != AutoRegistroEstado.Pendiente)
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NoPendiente);

        var estadoInicial = Map(item);
        // Rejection only updates the auto-registration row; no professional is created. Blank
        // observaciones keep any existing text, yet the raw observaciones value is still passed as
        // the email motivo.
        item.Estado = AutoRegistroEstado.Rechazado;
        item.RevisadoPor = revisadoPor;
        item.FechaRevision = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(observaciones)) item.Observaciones = observaciones;

        await _repository.UpdateAsync(item, ct);
        var estadoFinal = Map(item);
        await AuditarAutoRegistroAsync(revisadoPor, "Rechazar", item.Id, estadoInicial, estadoFinal, ct);

        await NotificarEstadoAsync(item, EstadoCuentaMail.Rechazado, observaciones, ct);

        return Result.Success(Map(item));
    }

    /// <summary>
    /// Reprocesa una solicitud <c>Pendiente</c> y, si SISA+EGES quedan en OK, la Aprueba
    /// (crea el profesional en <c>profesionales</c> y la marca Aprobada). En cualquier
    /// otro caso deja la fila actualizada. Pensado como herramienta operativa ante
    /// casos trabados.
    /// </summary>
    public async Task<Result<AutoRegistroDto>> ReprocesarAsync(
        long id, ReprocesarAutoRegistroRequest request, string? revisadoPor, CancellationToken ct = default)
    {
        revisadoPor = AuditoriaActores.Normalizar(revisadoPor);

        var item = await _repository.GetByIdAsync(id, ct);
        if (item is null) return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NoEncontrado(id));
        // Only Pendiente records can be reprocessed; any other state fails with NoReprocesable
        // rather than NoPendiente.
        if (item.Estado != AutoRegistroEstado.Pendiente)
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NoReprocesable);
        var estadoInicial = Map(item);

        // Once SisaOk is true, the fields SISA checks (names, DNI, national and provincial
        // matrículas, sexo) are frozen. Their validation and assignment are skipped, and any
        // request values for them are ignored.
        var permiteEditarDatosSisa = !item.SisaOk;
        // A blank name passes, meaning keep the current one; only a non-blank invalid name fails.
        // Because && binds tighter than ||, each clause is gated by permiteEditarDatosSisa.
        if (permiteEditarDatosSisa &&
            !(string.IsNullOrWhiteSpace(request.Nombres) || DatosProfesionalValidator.EsNombreValido(request.Nombres)) ||
            permiteEditarDatosSisa &&
            !(string.IsNullOrWhiteSpace(request.Apellidos) || DatosProfesionalValidator.EsNombreValido(request.Apellidos)))
        {
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.NombreInvalido);
        }

        // The SISA numeric fields are checked only while SISA is still open. The two auxiliary
        // matrículas are checked on every call, since they stay editable after SISA passes.
        if (permiteEditarDatosSisa &&
            (!DatosProfesionalValidator.EsNumeroValido(request.Dni) ||
             !DatosProfesionalValidator.EsNumeroValido(request.MatriculaNacionalNro) ||
             !DatosProfesionalValidator.EsNumeroValido(request.MatriculaProvincialNro)) ||
            !DatosProfesionalValidator.EsNumeroValido(request.MatriculaNacionalAuxiliar) ||
            !DatosProfesionalValidator.EsNumeroValido(request.MatriculaProvincialAuxiliar))
        {
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.DatosNumericosInvalidos);
        }

        // Los datos que valida SISA solo se pueden corregir mientras SISA no haya dado OK.
        if (permiteEditarDatosSisa)
        {
            if (!string.IsNullOrWhiteSpace(request.Nombres)) item.Nombres = request.Nombres.Trim();
            if (!string.IsNullOrWhiteSpace(request.Apellidos)) item.Apellidos = request.Apellidos.Trim();
            if (request.Dni is not null) item.Dni = Normalize(request.Dni);
            // Unlike DNI and Sexo, the matrículas are overwritten unconditionally: "  123 "
            // becomes "123", while a blank or missing request value clears the stored one to null.
            item.MatriculaNacionalNro = Normalize(request.MatriculaNacionalNro);
            item.MatriculaProvincialNro = Normalize(request.MatriculaProvincialNro);
            if (request.Sexo is not null) item.Sexo = Normalize(request.Sexo);
        }
        // The auxiliary matrículas are replaced on every reprocess, so omitting them in the
        // request clears any previous value.
        item.MatriculaNacionalAuxiliar = Normalize(request.MatriculaNacionalAuxiliar);
        item.MatriculaProvincialAuxiliar = Normalize(request.MatriculaProvincialAuxiliar);

        // A blank key keeps the stored hash. A non-blank invalid key aborts before anything has
        // been saved, discarding the edits above.
        if (!string.IsNullOrWhiteSpace(request.Clave))
        {
            if (!ClaveProfesionalValidator.EsValida(request.Clave))
                return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.ClaveInvalida);
            item.ClaveHash = _passwordHasher.Hash(request.Clave);
        }

        // Closing states are reached only through the approval or rejection flows.
        if (request.Estado is { } estadoRevisado &&
            estadoRevisado is not (AutoRegistroEstado.Aprobado or AutoRegistroEstado.Rechazado))
            item.Estado = estadoRevisado;

        // Revalida DNI/email contra los profesionales existentes antes de reintentar SISA/EGES.
        IReadOnlyList<string> duplicados =
            await _profesionalRepository.BuscarDuplicadosAsync(item.Dni, item.Email, null, ct);
        // Returning here skips UpdateAsync, so the corrections made above are not persisted.
        if (duplicados.Count > 0)
        {
            _logger.LogInformation(
                "Reproceso RECHAZADO por duplicados (AutoRegistro {Id}): {Duplicados}",
                id, string.Join(", ", duplicados));
            return Result.Failure<AutoRegistroDto>(AutoRegistroErrors.DatosDuplicados(duplicados));
        }

        // While SISA is open the full validation runs; otherwise only EGES is rechecked. A null
        // result keeps the previous flags. Unlike ingestion, a result does not clear the auxiliary
        // matrículas just taken from the request.
        var resultado = permiteEditarDatosSisa
            ? await _sisaEgesValidator.ValidarAsync(item, ct)
            : await _sisaEgesValidator.ValidarEgesAsync(item, ct);
        if (resultado is not null)
        {
            item.SisaOk = resultado.SisaOk;
            item.EgesOk = resultado.EgesOk;
            if (resultado.CodProfesionalSisa is not null) item.CodProfesionalSisa = resultado.CodProfesionalSisa;
            if (resultado.IdProfesionalEges is not null) item.IdProfesionalEges = resultado.IdProfesionalEges;
        }

        // RegistrarProfesionalAsync both sets Aprobado and persists the record, so no separate
        // UpdateAsync is needed here. The audit action stays Reprocesar and the approval email is
        // sent.
        if (item.SisaOk && item.EgesOk)
        {
            await RegistrarProfesionalAsync(item, "REVISADO", revisadoPor, observaciones: null, ct);
            var estadoFinalAuto = Map(item);
            await AuditarAutoRegistroAsync(revisadoPor, "Reprocesar", item.Id, estadoInicial, estadoFinalAuto, ct);
            await NotificarEstadoAsync(item, EstadoCuentaMail.Aprobado, motivo: null, ct);
            return Result.Success(estadoFinalAuto);
        }

        // Aún no validó: se persiste el estado actualizado del propio registro y se devuelve.
        await _repository.UpdateAsync(item, ct);
        var estadoReprocesado = Map(item);
        await AuditarAutoRegistroAsync(revisadoPor, "Reprocesar", item.Id, estadoInicial, estadoReprocesado, ct);
        return Result.Success(estadoReprocesado);
    }

    /// <summary>
    /// Crea el profesional definitivo en <c>profesionales</c> con los datos del
    /// auto-registro y marca al auto-registro como revisado/aprobado. Ambas escrituras
    /// son operaciones independientes; si la inserción del profesional falla, el caso
    /// queda en <c>Pendiente</c> y se puede retomar reprocesándolo.
    /// </summary>
    private async Task RegistrarProfesionalAsync(
        AutoRegistro item, string estadoRegistro, string? revisadoPor, string? observaciones, CancellationToken ct)
    {
        // Every field is copied from the auto-registration, including the auxiliary matrículas and
        // the stored hash as is. FechaSolicitud is kept, and FechaAprobacion is the current UTC
        // time.
        var profesional = new Backoffice.Domain.Profesionales.Profesional
        {
            Nombres = item.Nombres,
            Apellidos = item.Apellidos,
            Dni = item.Dni,
            Cuit = item.Cuit,
            MatriculaNacionalNro = item.MatriculaNacionalNro,
            MatriculaProvincialNro = item.MatriculaProvincialNro,
            MatriculaTipo = item.MatriculaTipo,
            CodProfesionalSisa = item.CodProfesionalSisa,
            IdProfesionalEges = item.IdProfesionalEges,
            MatriculaNacionalAuxiliar = item.MatriculaNacionalAuxiliar,
            MatriculaProvincialAuxiliar = item.MatriculaProvincialAuxiliar,
            Email = item.Email,
            Celular = item.Celular,
            Sexo = item.Sexo,
            FechaNacimiento = item.FechaNacimiento,
            ProvinciaId = item.ProvinciaId,
            Especialidad = item.Especialidad,
            ClaveHash = item.ClaveHash,
            Activo = true,
            EstadoRegistro = estadoRegistro,
            FechaSolicitud = item.FechaSolicitud,
            FechaAprobacion = DateTime.UtcNow
        };

        // The returned EntityId is what the professional audit uses to reread the new row.
        ProfesionalRegistroResult profesionalCreado =
            await _profesionalRepository.RegisterFromAutoRegistroAsync(profesional, ct);
        await AuditarProfesionalCreadoAsync(revisadoPor, profesionalCreado, ct);

        // These assignments change the caller's instance, which is why callers map it again
        // afterwards to get the Aprobado snapshot.
        item.Estado = AutoRegistroEstado.Aprobado;
        item.RevisadoPor = revisadoPor;
        item.FechaRevision = DateTime.UtcNow;
        if (!string.IsNullOrWhiteSpace(observaciones)) item.Observaciones = observaciones;

        await _repository.UpdateAsync(item, ct);
    }

    /// <summary>
    /// The audit entry is built inside a lambda handed to RegistrarAsync. Null snapshots stay null,
    /// as on creation. The id is formatted with the invariant culture so its text does not depend
    /// on the server culture.
    /// </summary>
    private Task AuditarAutoRegistroAsync(
        string? actorUsername,
        string accion,
        long id,
        AutoRegistroDto? estadoInicial,
        AutoRegistroDto? estadoFinal,
        CancellationToken ct)
        => _auditoria.RegistrarAsync(() => new AuditoriaCambio(
            AuditoriaActores.Normalizar(actorUsername),
            "Autoregistros",
            accion,
            id.ToString(CultureInfo.InvariantCulture),
            estadoInicial is null ? null : AuditoriaEstadoFactory.Crear(estadoInicial),
            estadoFinal is null ? null : AuditoriaEstadoFactory.Crear(estadoFinal)), ct);

    /// <summary>
    /// Rereads the new professional inside the audit callback with the token the callback receives.
    /// The audited state is therefore what storage returns, not the object built in
    /// RegistrarProfesionalAsync. A missing row throws InvalidOperationException from within the
    /// callback.
    /// </summary>
    private Task AuditarProfesionalCreadoAsync(
        string? actorUsername,
        Abstractions.Repositories.ProfesionalRegistroResult registro,
        CancellationToken ct)
        => _auditoria.RegistrarAsync(async auditCt =>
        {
            var profesional = await _profesionalRepository.GetByIdAsync(registro.EntityId, auditCt)
                ?? throw new InvalidOperationException(
                    $"No se pudo releer el profesional {registro.EntityId} para su auditoría.");
            return new AuditoriaCambio(
                AuditoriaActores.Normalizar(actorUsername),
                "Profesionales",
                "Crear",
                registro.EntityId,
                null,
                AuditoriaEstadoFactory.Crear(Profesionales.ProfesionalDtoMapper.Map(profesional)));
        }, ct);

    /// <summary>
    /// Whitespace-only or null input gives null; anything else is trimmed, so "  AB12 " gives
    /// "AB12".
    /// </summary>
    private static string? Normalize(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The DTO exposes only whether a key hash exists, never the hash itself.
    /// </summary>
    private static AutoRegistroDto Map(AutoRegistro a) => new(
        a.Id,
        a.Nombres,
        a.Apellidos,
        a.NombreCompleto,
        a.Dni,
        a.Cuit,
        a.MatriculaNacionalNro,
        a.MatriculaProvincialNro,
        a.MatriculaNacionalAuxiliar,
        a.MatriculaProvincialAuxiliar,
        a.MatriculaTipo,
        a.IdProfesionalEges,
        a.CodProfesionalSisa,
        !string.IsNullOrWhiteSpace(a.ClaveHash),
        a.Email,
        a.Celular,
        a.Sexo,
        a.FechaNacimiento,
        a.ProvinciaId,
        a.Especialidad,
        a.SisaOk,
        a.EgesOk,
        a.Estado,
        a.FechaSolicitud,
        a.FechaRevision,
        a.RevisadoPor,
        a.Observaciones);
}
