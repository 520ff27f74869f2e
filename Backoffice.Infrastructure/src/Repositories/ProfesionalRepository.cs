/*
 * Stores and queries professionals as a Profesional entity-role row joined to a Person row, with
 * the untyped fields kept as child nodes of the role's ConsolidatedXML. Single records are read
 * and saved through the entity-role repository over a DBContext, while filtered paging, duplicate
 * checks, state changes and XML node writes run as raw SQL through Dapper on connections from the
 * factory. Updates and registration save the role first and then rewrite the registration nodes on
 * a separate connection, using values gathered before the save. Registration creates the person,
 * role, login user and company link in one transaction, and after the commit writes the nodes and
 * makes sure the login is active. Map, ApplyTo, JoinMatriculas and SplitMatriculas convert between
 * the stored model, which keeps licence types and numbers as parallel ';' lists, and the domain
 * type.
 */
using System.Data;
using System.Security.Cryptography;
using System.Xml.Linq;
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Domain.Profesionales;
using Backoffice.Infrastructure.Configuration;
using Backoffice.Infrastructure.Data;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Profesional = Backoffice.Domain.Profesionales.Profesional;

namespace Backoffice.Infrastructure.Repositories;

// La web gestiona los profesionales (agendables) sobre el rol 403 (entidad Profesional en Webfeel
// Core). Se persisten como EntityRole 403 + Person via el repositorio de Webfeel, y sobre conexion propia
// via Dapper (IDbConnectionFactory) para busquedas y lectura/escritura de nodos XML.

// Los campos no tipados (DNI, Sisa, Eges, Matricula*Auxiliar, EstadoRegistro, EstadoProfesional y las
// fechas de solicitud/aprobacion) se persisten como nodos del ConsolidatedXML.
internal sealed class ProfesionalRepository(
    IDbConnectionFactory connectionFactory,
    IOptions<RegistroOptions> registroOptions,
    ILogger<ProfesionalRepository> logger) : IProfesionalRepository
{
    /// <summary>
    /// Read once at construction; only EmpresaEntityId is used, by VincularUsuarioPermisoEmpresa.
    /// </summary>
    private readonly RegistroOptions _registro = registroOptions.Value;

    /// <summary>
    /// Root element name that XmlLike puts at the head of each XQuery path, so search filters read
    /// nodes as Profesional/&lt;node&gt;.
    /// </summary>
    private const string XmlNode = "Profesional";

    /// <summary>
    /// Each repository wraps the context it is given, so its work shares that context's connection
    /// and, during registration, its transaction.
    /// </summary>
    private static WebfeelRepository NewRepo(DBContext ctx) => new(ctx);

    /// <summary>
    /// Builds one WHERE clause from the non-blank filters, combined with AND. The same clause
    /// drives both a page query and a count query sent in one batch. It then marks which rows on
    /// the page have a login user and maps each row to the domain type.
    /// </summary>
    public async Task<(IReadOnlyList<Profesional> Items, int Total)> SearchAsync(
        string? texto, string? especialidad, bool? activo,
        string? dni, string? matricula, string? estadoRegistro, DateTime? fechaRegistro,
        string? sisa, string? eges,
        string? estadoProfesional,
        int page, int pageSize,
        CancellationToken ct = default)
    {
        // Text filters become contains-patterns after trimming, so " ana " becomes "%ana%". Blank
        // input gives null, which skips the condition and sends a null parameter.
        var likeTexto = string.IsNullOrWhiteSpace(texto) ? null : $"%{texto.Trim()}%";
        var likeEspecialidad = string.IsNullOrWhiteSpace(especialidad) ? null : $"%{especialidad.Trim()}%";
        // DNI/Matricula se derivan de ConsolidatedXML (Profesional.DNI / Profesional.Nro_Matricula).
        var likeDni = string.IsNullOrWhiteSpace(dni) ? null : $"%{dni.Trim()}%";
        var likeMatricula = string.IsNullOrWhiteSpace(matricula) ? null : $"%{matricula.Trim()}%";
        var likeSisa = string.IsNullOrWhiteSpace(sisa) ? null : $"%{sisa.Trim()}%";
        var likeEges = string.IsNullOrWhiteSpace(eges) ? null : $"%{eges.Trim()}%";
        // EstadoRegistro AUTOMATICO o REVISADO => "aprobado por el sistema"; el resto (MANUAL o ausente) se
        // considera "Manual" para el filtro.
        var estadoReg = string.IsNullOrWhiteSpace(estadoRegistro) ? null : estadoRegistro.Trim();
        // Only the calendar date is kept, so it can be compared with the date-cast expression in
        // the approval filter.
        var fechaReg = fechaRegistro?.Date;
        // One UTC instant is shared by every active or expired comparison in this query, so all
        // the conditions judge DateTo against the same moment.
        var now = DateTime.UtcNow;

        // Every search is limited to the Profesional role. The other conditions are appended after
        // it in a fixed order.
        var sqlWhere = " WHERE EntityRole.RoleID = @roleId";
        if (likeTexto is not null)
        {
            // The same @term pattern is tried against both the given names and the surnames.
            sqlWhere += " AND (Person.Names LIKE @term OR Person.SurNames LIKE @term)";
        }
        if (likeEspecialidad is not null)
        {
            sqlWhere += XmlLike("Especialidad", "@esp");
        }
        if (likeDni is not null)
        {
            sqlWhere += XmlLike("DNI", "@dniLike");
        }
        if (likeMatricula is not null)
        {
            sqlWhere += XmlLike("Nro_Matricula", "@matLike");
        }
        if (likeSisa is not null)
        {
            sqlWhere += XmlLike("CodProfesionalSisa", "@sisaLike");
        }
        if (likeEges is not null)
        {
            sqlWhere += XmlLike("IdProfesionalEges", "@egesLike");
        }
        if (estadoReg is not null)
        {
            // Takes the first EstadoRegistro child of the Profesional root as text. A missing node
            // yields NULL.
            const string estadoExpr = "CAST(CONVERT(xml, EntityRole.ConsolidatedXML).value('(Profesional/EstadoRegistro)[1]', 'NVARCHAR(50)') AS NVARCHAR(50))";
            // Only the exact trimmed string "MANUAL" takes the first branch, and the check is
            // case-sensitive. That branch matches rows with no node or any value other than
            // AUTOMATICO or REVISADO. Every other value needs an exact equality with the stored
            // node.
            sqlWhere += estadoReg == "MANUAL"
                ? $" AND ({estadoExpr} IS NULL OR {estadoExpr} NOT IN ('AUTOMATICO', 'REVISADO'))"
                : $" AND {estadoExpr} = @estadoReg";
        }
        if (fechaReg is not null)
        {
            // FechaAprobacion (fallback DateFrom del rol) contra la fecha elegida.
            const string aprobacionExpr = "TRY_CONVERT(date, CONVERT(xml, EntityRole.ConsolidatedXML).value('(Profesional/FechaAprobacion)[1]', 'NVARCHAR(50)'))";
            // A missing or unparseable FechaAprobacion falls back to the date part of DateFrom. So
            // a row without the node matches when DateFrom falls anywhere on the chosen day.
            sqlWhere += $" AND COALESCE({aprobacionExpr}, CAST(EntityRole.DateFrom AS date)) = @fechaReg";
        }
        // true keeps roles with no end date or an end not yet reached. false keeps roles whose end
        // date has passed. null adds no condition.
        if (activo == true)
        {
            sqlWhere += " AND (EntityRole.DateTo IS NULL OR EntityRole.DateTo >= @now)";
        }
        else if (activo == false)
        {
            sqlWhere += " AND (EntityRole.DateTo IS NOT NULL AND EntityRole.DateTo < @now)";
        }

        // Alineado con la fila operativa (Baja/Activo en la grilla).
        if (!string.IsNullOrWhiteSpace(estadoProfesional))
        {
            // A row with an explicit EstadoProfesional node matches by that value. A row without
            // the node falls back to DateTo, counting as ACTIVO while not expired and as BAJA once
            // expired. INACTIVO needs the explicit node. NO_BAJA combines the explicit ACTIVO and
            // INACTIVO values with unexpired rows that have no node. Any other value adds nothing.
            const string estadoProfesionalExpr = "CAST(CONVERT(xml, EntityRole.ConsolidatedXML).value('(Profesional/EstadoProfesional)[1]', 'NVARCHAR(20)') AS NVARCHAR(20))";
            const string vencidoExpr = "(EntityRole.DateTo IS NULL OR EntityRole.DateTo >= @now)";
            sqlWhere += estadoProfesional.Trim().ToUpperInvariant() switch
            {
                "ACTIVO" => $" AND ({estadoProfesionalExpr} = 'ACTIVO' OR ({estadoProfesionalExpr} IS NULL AND {vencidoExpr}))",
                "BAJA" => $" AND ({estadoProfesionalExpr} = 'BAJA' OR ({estadoProfesionalExpr} IS NULL AND NOT {vencidoExpr}))",
                "INACTIVO" => $" AND {estadoProfesionalExpr} = 'INACTIVO'",
                "NO_BAJA" => $" AND ({estadoProfesionalExpr} IN ('ACTIVO', 'INACTIVO') OR ({estadoProfesionalExpr} IS NULL AND {vencidoExpr}))",
                _ => string.Empty,
            };
        }

        // The page is 1-based: page 3 with pageSize 20 skips 40 rows and returns the next 20.
        // SurNames drops a trailing ", " + Names, so "S, N" with Names "N" becomes "S". A DOB that
        // ISDATE rejects is returned as 1800-01-01.
        var sql = $@"SELECT
    EntityRole.EntRoleID,
    EntityRole.EntityID,
    EntityRole.ConsolidatedXML,
    EntityRole.DateFrom,
    EntityRole.DateTo,
    Person.Names,
    REPLACE(Person.SurNames, ', ' + Person.Names, '') AS SurNames,
    CASE WHEN ISDATE(Person.DOB) = 1 THEN CAST(Person.DOB AS DATETIME) ELSE CAST('1800-01-01T00:00:00' AS DATETIME) END AS DOB,
    Person.Sex AS Sexo
FROM EntityRole
INNER JOIN Person ON EntityRole.EntityID = Person.EntityID
{sqlWhere}
ORDER BY SurNames, Names
OFFSET (@page - 1) * @pageSize ROWS FETCH NEXT @pageSize ROWS ONLY;

SELECT COUNT(1)
FROM EntityRole
INNER JOIN Person ON EntityRole.EntityID = Person.EntityID
{sqlWhere};";

        // Every parameter is sent even when its condition was not appended. Each property name
        // must match its @ placeholder in the SQL.
        var parametros = new
        {
            roleId = (int)Roles.Profesional,
            term = likeTexto,
            esp = likeEspecialidad,
            dniLike = likeDni,
            matLike = likeMatricula,
            sisaLike = likeSisa,
            egesLike = likeEges,
            estadoReg,
            fechaReg,
            now,
            page,
            pageSize,
        };

        // The same connection serves the batched query and the login lookup that follows it.
        using var conn = connectionFactory.CreateConnection();
        // The two result sets must be read in batch order: first the page rows, then the count.
        using var grid = await conn.QueryMultipleAsync(new CommandDefinition(sql, parametros, cancellationToken: ct));
        var profesionales = (await grid.ReadAsync<Zenmevo.Webfeel.Models.Profesional>()).ToList();
        // The total counts every matching row, not just the rows on this page.
        var total = await grid.ReadSingleAsync<int>();

        // Profesionales con Usuario (998) de login: se marcan con clave en el listado.
        var entityIds = profesionales.Select(prof => prof.EntityID).Where(id => id is not null).Distinct().ToArray();
        // Holds the EntityIDs on this page that also have a Usuario role. Lookups ignore case.
        var conClave = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // On an empty page no lookup is sent, so Dapper never gets an empty list for the IN
        // clause.
        if (entityIds.Length > 0)
        {
            // Dapper expands @entityIds into one parameter per id.
            const string usuarioSql = "SELECT DISTINCT EntityID FROM EntityRole WHERE RoleID = @usuarioRoleId AND EntityID IN @entityIds";
            foreach (var id in await conn.QueryAsync<string>(new CommandDefinition(
                         usuarioSql, new { usuarioRoleId = (int)Roles.Usuario, entityIds }, cancellationToken: ct)))
            {
                conClave.Add(id);
            }
        }

        var mapped = profesionales
            .Select(prof =>
            {
                // Called on every row before Map, as GetByIdAsync also does, so the listing and
                // the single read map from the same parsed state.
                Zenmevo.ValdeRix.AppConfig.Mappers.ProfesionalParseXML(prof);
                // The listing passes no email, so Email is always null in search results.
                return Map(prof, prof.EntityID is not null && conClave.Contains(prof.EntityID), null);
            })
            .ToList();
        return (mapped, total);
    }

    /// <summary>
    /// Returns error codes and an empty list when nothing clashes. The DNI is checked against other
    /// Profesional roles. The email is checked against Usuario roles whose entity also holds a
    /// Profesional role. Only professionals that are still current or marked INACTIVO count, so
    /// expired ones do not block. excluirEntityId lets an edit ignore the record being edited.
    /// </summary>
    public async Task<IReadOnlyList<string>> BuscarDuplicadosAsync(
        string? dni, string? email, string? excluirEntityId = null, CancellationToken ct = default)
    {
        var errores = new List<string>();
        var rolProf = (int)Roles.Profesional; // 403
        var rolUsr = (int)Roles.Usuario;      // 998

        using var conn = connectionFactory.CreateConnection();
        var now = DateTime.UtcNow;

        if (!string.IsNullOrWhiteSpace(dni))
        {
            // TOP 1 1 returns a single 1 or no row, and ExecuteScalarAsync<int?> turns no row into
            // null.
            const string dniSql = @"SELECT TOP 1 1 FROM EntityRole
WHERE RoleID = @rolProf
  AND CAST(CONVERT(xml, ConsolidatedXML).value('(Profesional/DNI)[1]', 'NVARCHAR(50)') AS NVARCHAR(50)) = @dni
  AND (@excluir IS NULL OR EntityID <> @excluir)
  AND ((DateTo IS NULL OR DateTo >= @now) OR CAST(CONVERT(xml, ConsolidatedXML).value('(Profesional/EstadoProfesional)[1]', 'NVARCHAR(20)') AS NVARCHAR(20)) = 'INACTIVO')";
            // The DNI is compared exactly after trimming, with no wildcards, unlike the search
            // filter.
            var dniTrim = dni?.Trim();
            var dupDni = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                dniSql,
                new { rolProf, dni = dniTrim, now, excluir = excluirEntityId },
                cancellationToken: ct));
            if (dupDni is not null)
            {
                errores.Add("DNI_DUPLICADO");
            }
        }

        if (!string.IsNullOrWhiteSpace(email))
        {
            // A Usuario row matches when any Email element under a Usuario node in its XML equals
            // the parameter. The EXISTS clause then requires the same entity to hold a current or
            // INACTIVO Profesional role, other than the excluded one.
            const string emailSql = @"SELECT TOP 1 1 FROM EntityRole usr
WHERE usr.RoleID = @rolUsr
  AND TRY_CAST(usr.ConsolidatedXML AS XML).exist('//Usuario[Email[lower-case(string(.))=sql:variable(""@email"")]]') = 1
  AND EXISTS (
      SELECT 1 FROM EntityRole prof
      WHERE prof.RoleID = @rolProf
        AND prof.EntityID = usr.EntityID
        AND (@excluir IS NULL OR prof.EntityID <> @excluir)
        AND ((prof.DateTo IS NULL OR prof.DateTo >= @now)
             OR CAST(CONVERT(xml, prof.ConsolidatedXML).value('(Profesional/EstadoProfesional)[1]', 'NVARCHAR(20)') AS NVARCHAR(20)) = 'INACTIVO')
  )";
            // The email is lowercased before the comparison, and so are the stored Email nodes, so
            // the match ignores case.
            var emailTrim = email?.Trim().ToLowerInvariant();
            var dupMail = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                emailSql,
                new { rolUsr, rolProf, email = emailTrim, now, excluir = excluirEntityId },
                cancellationToken: ct));
            if (dupMail is not null)
            {
                // The error code carries the trimmed email in its original case, not the
                // lowercased value used for matching.
                errores.Add($"EMAIL_DUPLICADO: {email!.Trim()}");
            }
        }

        return errores;
    }

    /// <summary>
    /// Runs synchronously on a DBContext and returns a completed task; ct is not used. It returns
    /// null when the id has no Profesional role.
    /// </summary>
    public Task<Profesional?> GetByIdAsync(string entityId, CancellationToken ct = default)
    {
        using var ctx = new DBContext();
        var repo = NewRepo(ctx);
        var p = repo.Profesionales.Get(entityId, Roles.Profesional);
        if (p is null)
        {
            return Task.FromResult<Profesional?>(null);
        }

        Zenmevo.ValdeRix.AppConfig.Mappers.ProfesionalParseXML(p); // igual que el listado
        // The login flag and email come from the first Usuario record found for the same entity.
        var (tieneClave, email) = GetUsuarioInfo(ctx, p.EntityID);
        return Task.FromResult<Profesional?>(Map(p, tieneClave, email));
    }

    /// <summary>
    /// Does nothing when EntityId is null or no Profesional role exists for it. Otherwise it saves
    /// the role, optionally updates the login, and rewrites the registration nodes last.
    /// </summary>
    public async Task UpdateAsync(Profesional profesional, CancellationToken ct = default)
    {
        using var ctx = new DBContext();
        var repo = NewRepo(ctx);

        var prof = profesional.EntityId is null ? null : repo.Profesionales.Get(profesional.EntityId, Roles.Profesional);
        if (prof is null)
        {
            return;
        }

        // Snapshot previo: el UPDATE del rol (xmlData vacío) puede pisar ConsolidatedXML.
        var (estado, fSol, fApr, dniPrev, sisaPrev, egesPrev, matNacAuxPrev, matProvAuxPrev, estadoProfPrev) = ReadRegistroNodes(prof);
        // A blank request value keeps the stored node. For example, a Dni of "" with a stored
        // "123" writes "123" back. The same rule applies to Sisa, Eges and both auxiliary
        // licences.
        var dni = string.IsNullOrWhiteSpace(profesional.Dni) ? dniPrev : profesional.Dni;
        var sisa = string.IsNullOrWhiteSpace(profesional.CodProfesionalSisa) ? sisaPrev : profesional.CodProfesionalSisa;
        var eges = string.IsNullOrWhiteSpace(profesional.IdProfesionalEges) ? egesPrev : profesional.IdProfesionalEges;
        var matNacAux = string.IsNullOrWhiteSpace(profesional.MatriculaNacionalAuxiliar) ? matNacAuxPrev : profesional.MatriculaNacionalAuxiliar;
        var matProvAux = string.IsNullOrWhiteSpace(profesional.MatriculaProvincialAuxiliar) ? matProvAuxPrev : profesional.MatriculaProvincialAuxiliar;

        // ApplyTo copies every field from the request, and the two auxiliary licence fields are
        // then replaced with the merged values.
        ApplyTo(prof, profesional);
        // Auxiliares: si no vienen en el request se conservan las previas.
        prof.MatriculaNacionalAuxiliar = string.IsNullOrWhiteSpace(matNacAux) ? null : matNacAux;
        prof.MatriculaProvincialAuxiliar = string.IsNullOrWhiteSpace(matProvAux) ? null : matProvAux;
        // The role is saved before the login and the XML nodes.
        await repo.Profesionales.Update(prof);

        // The login is only touched when a new hash is supplied. Because actualizarSiExiste is
        // true, a user already holding the alias is moved to this entity with the new hash.
        if (!string.IsNullOrWhiteSpace(profesional.ClaveHash))
        {
            CrearOActualizarUsuario(ctx, prof.EntityID, profesional.Email, profesional.Nombres, profesional.Apellidos, profesional.ClaveHash, actualizarSiExiste: true);
        }

        // The registration dates and EstadoProfesional come from the snapshot, not the request, so
        // an edit never changes them. A missing EstadoRegistro is written as MANUAL. This runs
        // after Update so these nodes are what remains in the XML.
        await UpsertRegistroNodesAsync(
            prof.EntRoleID, estado ?? "MANUAL", fSol, fApr, dni, sisa, eges, matNacAux, matProvAux, estadoProfPrev, ct);
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. It returns null, with a warning logged,
    /// when the entity has no Usuario record or that record has neither email nor alias.
    /// </summary>
    public Task<ResetTokenResult?> GenerarTokenResetAsync(string entityId, CancellationToken ct = default)
    {
        using var ctx = new DBContext();

        // El login del prestador es el Usuario 998, no el rol 403: el mail de "mis nuevos
        // datos de acceso" tiene que ir a SU email y el token vivir en SU registro 998.
        var usuario = new UsersRepository(ctx).GetByEntityID(entityId).FirstOrDefault();
        if (usuario is null)
        {
            logger.LogWarning(
                "Reset de clave: el profesional {EntityId} no tiene Usuario web (998); no hay login que resetear.",
                entityId);
            return Task.FromResult<ResetTokenResult?>(null);
        }

        // Email falls back to Alias, matching GetUsuarioInfo.
        var email = string.IsNullOrWhiteSpace(usuario.Email) ? usuario.Alias : usuario.Email;
        if (string.IsNullOrWhiteSpace(email))
        {
            logger.LogWarning(
                "Reset de clave: el Usuario web del profesional {EntityId} no tiene email/alias; no se puede enviar.",
                entityId);
            return Task.FromResult<ResetTokenResult?>(null);
        }

        // Uses 16 random bytes from the cryptographic generator, which encode to a 24-character
        // base64 string.
        usuario.ActivationToken = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        // The token is saved on the user record before being returned with the address.
        new UsuarioService(ctx).UpdateUsuario(usuario).GetAwaiter().GetResult();

        return Task.FromResult<ResetTokenResult?>(new ResetTokenResult(email, usuario.ActivationToken));
    }

    /// <summary>
    /// Sets EstadoProfesional in the XML and then DateTo on the professional's role and on its
    /// Usuario roles. An invalid state or an unknown entity returns silently.
    /// </summary>
    public async Task SetEstadoProfesionalAsync(string entityId, string estado, CancellationToken ct = default)
    {
        var nuevo = estado?.Trim().ToUpperInvariant();
        if (!EstadosProfesional.EsValido(nuevo))
        {
            return;
        }

        using var ctx = new DBContext();
        var repo = NewRepo(ctx);
        var p = repo.Profesionales.Get(entityId, Roles.Profesional);
        if (p is null)
        {
            return;
        }

        using var conn = connectionFactory.CreateConnection();

        // 1) XML del prestador.
        const string xmlSelectSql = "SELECT ConsolidatedXML FROM EntityRole WHERE EntRoleID = @entRoleId";
        // The XML node is written only when stored XML with a root exists. The DateTo updates
        // below still run when it does not.
        var xml = await conn.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition(xmlSelectSql, new { entRoleId = p.EntRoleID }, cancellationToken: ct));
        if (!string.IsNullOrWhiteSpace(xml))
        {
            var doc = XDocument.Parse(xml);
            if (doc.Root is not null)
            {
                // Replaces the node or adds it under the root.
                SetNode(doc.Root, Nodes.EstadoProfesional, nuevo);
                const string xmlUpdateSql = "UPDATE EntityRole SET ConsolidatedXML = @xml WHERE EntRoleID = @entRoleId";
                await conn.ExecuteAsync(new CommandDefinition(
                    xmlUpdateSql, new { xml = doc.ToString(SaveOptions.DisableFormatting), entRoleId = p.EntRoleID }, cancellationToken: ct));
            }
        }

        // 2) Baja/Alta efectiva en EntityRole: DateTo del prestador y de su Usuario (998).
        var dateTo = nuevo == "ACTIVO" ? null : (DateTime?)DateTime.UtcNow;
        // ACTIVO clears DateTo. Any other valid state, such as BAJA or INACTIVO, sets it to now,
        // so Map and the search then treat the role as expired.
        const string dateSql = "UPDATE EntityRole SET DateTo = @dateTo WHERE EntRoleID = @entRoleId";
        await conn.ExecuteAsync(new CommandDefinition(
            dateSql, new { dateTo, entRoleId = p.EntRoleID }, cancellationToken: ct));

        // Applies the same DateTo to every Usuario role of the entity, so the login follows the
        // professional's state.
        const string usrSql = "UPDATE EntityRole SET DateTo = @dateTo WHERE EntityID = @entityId AND RoleID = @rolUsr";
        await conn.ExecuteAsync(new CommandDefinition(
            usrSql, new { dateTo, entityId, rolUsr = (int)Roles.Usuario }, cancellationToken: ct));
    }

    /// <summary>
    /// Creates the person and role when missing, creates the login and the company link, and
    /// commits. It then writes the registration nodes and secures the login on separate
    /// connections. It returns the entity id and the role row id.
    /// </summary>
    public async Task<ProfesionalRegistroResult> RegisterFromAutoRegistroAsync(Profesional profesional, CancellationToken ct = default)
    {
        int entRoleId;
        string entityIdCreado;
        string? loginEntityId = null;

        using (var ctx = new DBContext())
        {
            // The person, role, login and company link are committed together. An exception
            // propagates out of this block before CommitTransaction runs.
            ctx.BeginTransaction();
            try
            {
                var repo = NewRepo(ctx);

                // 1) Resolver EntityID (nuevo si no viene).
                var entityId = profesional.EntityId ?? Guid.NewGuid().ToString();

                // Person: DOB no nullable; sin fecha de nacimiento se guarda DateTime.MinValue.
                if (repo.Persons.Get(entityId) is null)
                {
                    // A person is created only when the entity has none. An existing person is
                    // left unchanged.
                    var newPerson = new Zenmevo.Webfeel.Models.Entities.Person
                    {
                        EntityID = entityId,
                        Names = profesional.Nombres,
                        SurNames = profesional.Apellidos,
                        Sexo = profesional.Sexo,
                        DOB = profesional.FechaNacimiento ?? DateTime.MinValue,
                    };

                    repo.Persons.Create(newPerson);
                }

                // Rol 403 del profesional (crea si no existe).
                var p = repo.Profesionales.Get(entityId, Roles.Profesional);
                // An existing role is reused as it is. The request fields are applied only when
                // the role is created.
                if (p is null)
                {
                    p = new Zenmevo.Webfeel.Models.Profesional { EntityID = entityId };
                    ApplyTo(p, profesional);
                    // The async insert is awaited by blocking, and its result carries the
                    // generated EntRoleID.
                    p = repo.Profesionales.InsertAsync(p).GetAwaiter().GetResult();
                }

                // actualizarSiExiste is false, so an alias already taken is skipped here and
                // handled by AsegurarLoginProfesionalAsync after the commit.
                CrearOActualizarUsuario(ctx, p.EntityID, profesional.Email, profesional.Nombres, profesional.Apellidos, profesional.ClaveHash, actualizarSiExiste: false);

                // El login (998) se asegura despues del commit.
                loginEntityId = p.EntityID;

                // El usuario del prestador (998) se vincula al permiso de la empresa, o no aparece en la Web de Prestadores.
                VincularUsuarioPermisoEmpresa(repo, p.EntityID);

                // Committed before the node writes, because those read the role row on another
                // connection.
                ctx.CommitTransaction();
                entRoleId = p.EntRoleID;
                entityIdCreado = p.EntityID;
            }
            catch
            {
                throw;
            }
        }

        // Defaults to REVISADO for EstadoRegistro and ACTIVO for EstadoProfesional when the
        // request leaves them blank.
        await UpsertRegistroNodesAsync(
            entRoleId,
            string.IsNullOrWhiteSpace(profesional.EstadoRegistro) ? "REVISADO" : profesional.EstadoRegistro!,
            fechaSolicitud: profesional.FechaSolicitud,
            fechaAprobacion: profesional.FechaAprobacion,
            // Identificadores de carga (DNI/Sisa/Eges/auxiliares): nodos del ConsolidatedXML.
            dni: profesional.Dni,
            sisa: profesional.CodProfesionalSisa,
            eges: profesional.IdProfesionalEges,
            matNacAux: profesional.MatriculaNacionalAuxiliar,
            matProvAux: profesional.MatriculaProvincialAuxiliar,
            estadoProfesional: string.IsNullOrWhiteSpace(profesional.EstadoProfesional) ? "ACTIVO" : profesional.EstadoProfesional,
            ct);

        // Login (998): si el alias lo tenia otro profesional dado de baja se reasigna a este, y queda activo.
        if (!string.IsNullOrWhiteSpace(loginEntityId))
        {
            // Gets the same email and hash that were passed to CrearOActualizarUsuario inside the
            // transaction.
            await AsegurarLoginProfesionalAsync(loginEntityId, profesional.Email, profesional.ClaveHash, ct);
        }

        return new ProfesionalRegistroResult(entityIdCreado, entRoleId);
    }

    // Si el alias (email) ya pertenece a un Usuario 998 de otra entidad que es un profesional dado de baja, se
    // reasigna al prestador nuevo y se le pisa la clave; si la otra entidad no esta dada de baja, el login no
    // se toca. Cuando el 998 queda en el prestador, queda activo (DateTo NULL).
    private async Task AsegurarLoginProfesionalAsync(string newEntityId, string? email, string? hashedPassword, CancellationToken ct)
    {
        // Without both an email and a hash there is nothing to assign, and DateTo is left as it
        // is.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(hashedPassword))
        {
            return;
        }

        var rolUsr = (int)Roles.Usuario; // 998
        using var conn = connectionFactory.CreateConnection();

        // Finds the current owner as the entity of the USUARIOS row whose ID_Usuario equals the
        // email and that also holds a Usuario role.
        const string duenoSql = "SELECT TOP 1 u.EntityID FROM USUARIOS u JOIN EntityRole er ON er.EntityID = u.EntityID AND er.RoleID = @rolUsr WHERE u.ID_Usuario = @email";
        var duenoActual = await conn.ExecuteScalarAsync<string?>(new CommandDefinition(
            duenoSql, new { email, rolUsr }, cancellationToken: ct));
        // With no owner the method returns before the activation step.
        if (string.IsNullOrWhiteSpace(duenoActual))
        {
            return;
        }

        if (!string.Equals(duenoActual, newEntityId, StringComparison.OrdinalIgnoreCase))
        {
            // An entity counts as deregistered when it has at least one Profesional role and none
            // that is current or INACTIVO. An owner with no Profesional role at all gives null and
            // is not reassigned.
            const string dadoDeBajaSql = @"SELECT TOP 1 1 FROM EntityRole prof
WHERE prof.RoleID = @rolProf
  AND prof.EntityID = @oldId
  AND NOT EXISTS (
      SELECT 1 FROM EntityRole vig
      WHERE vig.RoleID = @rolProf
        AND vig.EntityID = @oldId
        AND ((vig.DateTo IS NULL OR vig.DateTo >= @now)
             OR CAST(CONVERT(xml, vig.ConsolidatedXML).value('(Profesional/EstadoProfesional)[1]', 'NVARCHAR(20)') AS NVARCHAR(20)) = 'INACTIVO')
  )";
            var dadoDeBaja = await conn.ExecuteScalarAsync<int?>(new CommandDefinition(
                dadoDeBajaSql,
                new { rolProf = (int)Roles.Profesional, oldId = duenoActual, now = DateTime.UtcNow },
                cancellationToken: ct));
            if (dadoDeBaja is null)
            {
                logger.LogWarning(
                    "Login (998) con email {Email} pertenece a {Old}, que no es un profesional dado de baja: no se reasigna a {New}.",
                    email,
                    duenoActual,
                    newEntityId);
                return;
            }

            // Moves both the Usuario role and the USUARIOS rows from the old entity to the new one
            // in a single command.
            const string reasignarSql = "UPDATE EntityRole SET EntityID = @newId WHERE EntityID = @oldId AND RoleID = @rolUsr; UPDATE USUARIOS  SET EntityID = @newId WHERE EntityID = @oldId;";
            await conn.ExecuteAsync(new CommandDefinition(
                reasignarSql, new { newId = newEntityId, oldId = duenoActual, rolUsr }, cancellationToken: ct));

            // The password overwrite is best-effort. A failure is logged and the reassignment
            // stays in place.
            try
            {
                using var ctx = new DBContext();
                var usuarioService = new UsuarioService(ctx);
                var usuario = usuarioService.GetUserByAlias(email);
                if (usuario is not null)
                {
                    usuario.EntityID = newEntityId;
                    usuario.HashedPassword = hashedPassword;
                    usuarioService.UpdateUsuario(usuario).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "998 reasignado a {New}: no se pudo pisar la clave nueva; el login puede conservar la clave anterior.",
                    newEntityId);
            }

            logger.LogInformation(
                "Login (998) reasignado del profesional dado de baja {Old} al nuevo {New} (email {Email}).",
                duenoActual,
                newEntityId,
                email);
        }

        // Reached when the owner already is the new entity or after a reassignment. In both cases
        // the login's Usuario role is reopened.
        const string activarSql = "UPDATE EntityRole SET DateTo = NULL WHERE EntityID = @id AND RoleID = @rolUsr";
        await conn.ExecuteAsync(new CommandDefinition(
            activarSql, new { id = newEntityId, rolUsr }, cancellationToken: ct));
    }

    // Vincula el Usuario (998) recién creado a la empresa configurada (vínculo usuario<->empresa), que es lo
    // que hace que el prestador aparezca en la Web de Prestadores. Idempotente.
    private void VincularUsuarioPermisoEmpresa(WebfeelRepository repo, string usuarioEntityId)
    {
        // The setting is trimmed, and a blank value skips the link with a warning.
        var empresaEntityId = _registro.EmpresaEntityId?.Trim();
        if (string.IsNullOrWhiteSpace(empresaEntityId))
        {
            logger.LogWarning(
                "Registro:EmpresaEntityId no configurado: se omite la relacion Usuario_permiso_empresa del profesional {EntityId}. Sin esta relacion el login (Usuario 998) podria no ver datos de la empresa en Prestadores.",
                usuarioEntityId);
            return;
        }

        // Looks up the link by company entity, company role, user entity, user role and relation
        // type. A match means nothing is inserted.
        var ya = repo.EntityRelations
            .Get(empresaEntityId, (int)Roles.Empresa, usuarioEntityId, (int)Roles.Usuario, RelationTypes.UsuarioPermisoEmpresa)
            .FirstOrDefault();
        if (ya is not null)
        {
            return;
        }

        // Inserted with a minimal XMLData holding an empty ExternalID.
        repo.EntityRelations.Insert(new EntityRelation
        {
            EntityID = empresaEntityId,
            RolID = (int)Roles.Empresa,
            EntityRelatedID = usuarioEntityId,
            RolRelatedID = (int)Roles.Usuario,
            RelationType = RelationTypes.UsuarioPermisoEmpresa,
            XMLData = "<EntityRelation><ExternalID /></EntityRelation>",
        });
        logger.LogInformation(
            "Creada relacion Usuario_permiso_empresa: empresa {EmpresaEntityId} -> Usuario(998) {EntityId}.",
            empresaEntityId,
            usuarioEntityId);
    }

    // Rol Usuario 998 con alias=email y clave hasheada, sobre el EntityID del Profesional (403).
    // Sin alias o sin clave no se crea. Si el alias ya existe en un Usuario 998: con actualizarSiExiste se le
    // reasigna la entidad y la clave; si no, se omite (en el registro lo resuelve AsegurarLoginProfesionalAsync).
    private void CrearOActualizarUsuario(DBContext ctx, string entityId, string? alias, string? nombres, string? apellidos, string? hashedPassword, bool actualizarSiExiste)
    {
        // The warning names whichever of the two values is missing, checking the alias first.
        if (string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(hashedPassword))
        {
            logger.LogWarning(
                "No se crea el rol Usuario (998) para el agendable {EntityId}: falta {Faltante} (alias=email y clave hasheada son requeridos para el login en Prestadores).",
                entityId,
                string.IsNullOrWhiteSpace(alias) ? "el email/alias" : "la clave");
            return;
        }

        var usuarioService = new UsuarioService(ctx);
        // An existing user is found by alias only, regardless of its entity.
        var existente = usuarioService.GetUserByAlias(alias);
        if (existente is not null)
        {
            if (!actualizarSiExiste)
            {
                logger.LogWarning(
                    "Ya existe un Usuario (998) con alias {Alias}: se OMITE la creacion del login del agendable {EntityId}.",
                    alias,
                    entityId);
                return;
            }

            try
            {
                // Moves the user to this entity and sets Email to the alias and the new hash.
                // Failures are logged and not rethrown.
                existente.EntityID = entityId;
                existente.Email = alias;
                existente.HashedPassword = hashedPassword;
                usuarioService.UpdateUsuario(existente).GetAwaiter().GetResult();
                logger.LogInformation(
                    "Usuario (998) ya existente con alias {Alias}: se actualizo la clave del agendable {EntityId}.",
                    alias,
                    entityId);
            }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "No se pudo actualizar la clave del Usuario (998) existente con alias {Alias} (agendable {EntityId}); se omite.",
                    alias,
                    entityId);
            }

            return;
        }

        // A new user takes the alias as both Alias and Email, together with the person's names.
        var usuario = new Usuario
        {
            EntityID = entityId,
            Alias = alias,           // Mail del profesional
            Email = alias,
            Names = nombres,         // Nombres y Apellidos de Person
            SurNames = apellidos,
            HashedPassword = hashedPassword,
        };
        usuarioService.CrearUsuario(usuario);
        logger.LogInformation(
            "Creado rol Usuario (998) con alias {Alias} para el agendable {EntityId} (login Prestadores).",
            alias,
            entityId);
    }

    // Existencia del Usuario de login (998) por EntityID, y su email (Email, o Alias si no tiene).
    private static (bool TieneClave, string? Email) GetUsuarioInfo(DBContext ctx, string? entityId)
    {
        // A blank id returns no login without querying.
        if (string.IsNullOrWhiteSpace(entityId))
        {
            return (false, null);
        }

        var usuarios = new UsersRepository(ctx).GetByEntityID(entityId).ToList();
        // Only the first user for the entity is considered.
        var usuario = usuarios.FirstOrDefault();
        if (usuario is null)
        {
            return (false, null);
        }

        var email = string.IsNullOrWhiteSpace(usuario.Email) ? usuario.Alias : usuario.Email;
        return (true, email);
    }

    // --- Mapeo modelo Webfeel <-> dominio ---

    private static Profesional Map(Zenmevo.Webfeel.Models.Profesional p, bool tieneClave = false, string? email = null)
    {
        var estado = p.EstadoRegistro;
        var fSol = p.FechaSolicitud;
        var fApr = p.FechaAprobacion;
        var dni = p.DNI;
        var sisa = p.CodProfesionalSisa;
        var eges = p.IdProfesionalEges;
        var matNacAux = p.MatriculaNacionalAuxiliar;
        var matProvAux = p.MatriculaProvincialAuxiliar;
        // The node value is trimmed and uppercased before validation, so " baja " counts as BAJA.
        var estadoProfStr = p.ParseConsolidatedXml?.Root?.Element(Nodes.EstadoProfesional)?.Value?.Trim().ToUpperInvariant();
        // A role without DateTo, or with one not yet reached in UTC, counts as active.
        var activoDateTo = p.DateTo is null || p.DateTo >= DateTime.UtcNow;
        // A valid node wins. Otherwise the state comes from DateTo: an expired role with no node
        // maps to BAJA, and an unexpired one to ACTIVO.
        var estadoProfesional = EstadosProfesional.EsValido(estadoProfStr) ? estadoProfStr! : (activoDateTo ? "ACTIVO" : "BAJA");
        // Splits the parallel type and number lists into the national and provincial numbers.
        var (mn, mp) = SplitMatriculas(p.MatriculaNro, p.MatriculaTipo);
        // DateTime.MinValue, stored at registration when no birth date is given, maps back to
        // null. FechaSolicitud falls back to DateFrom, and a blank EstadoRegistro reads as MANUAL.
        // Cuit, Celular, ProvinciaId and Especialidad are always null here.
        return new Profesional
        {
            TieneClave = tieneClave,
            EntRoleId = p.EntRoleID,
            EntityId = p.EntityID,
            Nombres = p.Names ?? string.Empty,
            Apellidos = p.SurNames ?? string.Empty,
            Dni = dni,
            Cuit = null,
            MatriculaNacionalNro = mn,
            MatriculaProvincialNro = mp,
            MatriculaTipo = p.MatriculaTipo,
            CodProfesionalSisa = sisa,
            IdProfesionalEges = eges,
            MatriculaNacionalAuxiliar = matNacAux,
            MatriculaProvincialAuxiliar = matProvAux,
            Email = email,
            Celular = null,
            Sexo = p.Sexo,
            FechaNacimiento = p.DOB == DateTime.MinValue ? null : p.DOB,
            ProvinciaId = null,
            Especialidad = null,
            Activo = activoDateTo,
            EstadoProfesional = estadoProfesional,
            FechaSolicitud = fSol ?? p.DateFrom,
            FechaAprobacion = fApr,
            EstadoRegistro = string.IsNullOrWhiteSpace(estado) ? "MANUAL" : estado!,
        };
    }

    // Lee los nodos de registro del ConsolidatedXML.
    private static (string? EstadoRegistro, DateTime? FechaSolicitud, DateTime? FechaAprobacion, string? Dni, string? CodProfesionalSisa, string? IdProfesionalEges, string? MatriculaNacionalAuxiliar, string? MatriculaProvincialAuxiliar, string? EstadoProfesional) ReadRegistroNodes(Zenmevo.Webfeel.Models.Profesional p)
    {
        // Returns raw, untrimmed node values, with null for missing nodes or missing XML. The two
        // dates go through ParseDate.
        var root = p.ParseConsolidatedXml?.Root;
        return (
            root?.Element(Nodes.EstadoRegistro)?.Value,
            ParseDate(root?.Element(Nodes.FechaSolicitud)?.Value),
            ParseDate(root?.Element(Nodes.FechaAprobacion)?.Value),
            root?.Element(Nodes.Dni)?.Value,
            root?.Element(Nodes.CodProfesionalSisa)?.Value,
            root?.Element(Nodes.IdProfesionalEges)?.Value,
            root?.Element(Nodes.MatriculaNacionalAuxiliar)?.Value,
            root?.Element(Nodes.MatriculaProvincialAuxiliar)?.Value,
            root?.Element(Nodes.EstadoProfesional)?.Value);
    }

    /// <summary>
    /// Parses with the invariant culture and round-trip kind, matching the "o" format written by
    /// UpsertRegistroNodesAsync. Text it cannot parse gives null.
    /// </summary>
    private static DateTime? ParseDate(string? value) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var d) ? d : null;

    /// <summary>
    /// Copies the domain values onto the stored model, turning blank identifiers and registration
    /// fields into null.
    /// </summary>
    private static void ApplyTo(Zenmevo.Webfeel.Models.Profesional p, Profesional d)
    {
        p.Names = d.Nombres;
        p.SurNames = d.Apellidos;
        p.Sexo = d.Sexo;
        // The stored birth date is kept when the request has none.
        if (d.FechaNacimiento is { } dn)
        {
            p.DOB = dn;
        }

        // Matrículas en la convención de Webfeel: Nro_Matricula y Tipo_Matricula son paralelos
        // separados por ';' ("Nacional;Provincial").
        var (tipo, nro) = JoinMatriculas(d.MatriculaNacionalNro, d.MatriculaProvincialNro);
        p.MatriculaTipo = tipo;
        p.MatriculaNro = nro;

        // Identificadores y datos de registro (nodos del ConsolidatedXML).
        p.DNI = string.IsNullOrWhiteSpace(d.Dni) ? null : d.Dni;
        p.CodProfesionalSisa = string.IsNullOrWhiteSpace(d.CodProfesionalSisa) ? null : d.CodProfesionalSisa;
        p.IdProfesionalEges = string.IsNullOrWhiteSpace(d.IdProfesionalEges) ? null : d.IdProfesionalEges;
        p.MatriculaNacionalAuxiliar = string.IsNullOrWhiteSpace(d.MatriculaNacionalAuxiliar) ? null : d.MatriculaNacionalAuxiliar;
        p.MatriculaProvincialAuxiliar = string.IsNullOrWhiteSpace(d.MatriculaProvincialAuxiliar) ? null : d.MatriculaProvincialAuxiliar;
        p.EstadoRegistro = string.IsNullOrWhiteSpace(d.EstadoRegistro) ? null : d.EstadoRegistro; // origen: MANUAL/REVISADO/AUTOMATICO
        p.FechaSolicitud = d.FechaSolicitud;
        p.FechaAprobacion = d.FechaAprobacion;
    }

    // --- Auxiliares de matrícula (una o dos ternas: Nacional / Provincial) ---
    // json -> modelo Webfeel: los paralelos ';' en el orden canónico Nacional;Provincial.
    private static (string? Tipo, string? Nro) JoinMatriculas(string? mn, string? mp)
    {
        // Builds the two lists in fixed order. mn "123" with mp "456" gives
        // ("Nacional;Provincial", "123;456"); only mp "456" gives ("Provincial", "456"); neither
        // gives (null, null).
        List<string> tipos = [], nros = [];
        if (!string.IsNullOrWhiteSpace(mn))
        {
            tipos.Add("Nacional");
            nros.Add(mn!);
        }

        if (!string.IsNullOrWhiteSpace(mp))
        {
            tipos.Add("Provincial");
            nros.Add(mp!);
        }

        return tipos.Count == 0 ? (null, null) : (string.Join(";", tipos), string.Join(";", nros));
    }

    // modelo Webfeel -> json: alinear los paralelos por token Nacional/Provincial. Lo que no sea
    // reconocible cae en Provincial.
    private static (string? Mn, string? Mp) SplitMatriculas(string? nro, string? tipo)
    {
        // Both lists are required, and if either is blank both numbers are null.
        if (string.IsNullOrWhiteSpace(nro) || string.IsNullOrWhiteSpace(tipo))
        {
            return (null, null);
        }

        var tipos = tipo.Split(';');
        var nros = nro.Split(';');
        string? mn = null, mp = null;
        // Pairs entries by position and stops at the shorter list. A later entry of the same kind
        // overwrites an earlier one.
        for (var i = 0; i < tipos.Length && i < nros.Length; i++)
        {
            var t = tipos[i].Trim();
            // "1", "Nacional" and "MN" mean national, and any other token is treated as
            // provincial. For example, types "Provincial;Nacional" with numbers "9;8" give mn "8"
            // and mp "9".
            if (t == "1" || t == "Nacional" || t == "MN")
            {
                mn = nros[i];
            }
            else
            {
                mp = nros[i];
            }
        }

        return (mn, mp);
    }

    /// <summary>
    /// Reads the role's XML and sets or removes each registration node, then writes the whole
    /// document back. Nothing is written when the row has no XML or the XML has no root.
    /// </summary>
    private async Task UpsertRegistroNodesAsync(
        int entRoleId,
        string estadoRegistro,
        System.DateTime? fechaSolicitud,
        System.DateTime? fechaAprobacion,
        string? dni,
        string? sisa,
        string? eges,
        string? matNacAux,
        string? matProvAux,
        string? estadoProfesional,
        CancellationToken ct)
    {
        using var conn = connectionFactory.CreateConnection();
        const string selectSql = "SELECT ConsolidatedXML FROM EntityRole WHERE EntRoleID = @entRoleId";
        var xml = await conn.QuerySingleOrDefaultAsync<string?>(
            new CommandDefinition(selectSql, new { entRoleId }, cancellationToken: ct));
        // An empty or missing XML ends the method with no write.
        if (string.IsNullOrWhiteSpace(xml)) return;

        var doc = System.Xml.Linq.XDocument.Parse(xml);
        if (doc.Root is null) return;

        // A null or blank value removes its node, so passing null clears a field rather than
        // keeping it.
        SetNode(doc.Root, Nodes.EstadoRegistro, estadoRegistro);
        // Dates are written in round-trip "o" format with the invariant culture, which ParseDate
        // reads back.
        SetNode(doc.Root, Nodes.FechaSolicitud, fechaSolicitud?.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        SetNode(doc.Root, Nodes.FechaAprobacion, fechaAprobacion?.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        SetNode(doc.Root, Nodes.Dni, string.IsNullOrWhiteSpace(dni) ? null : dni);
        SetNode(doc.Root, Nodes.CodProfesionalSisa, string.IsNullOrWhiteSpace(sisa) ? null : sisa);
        SetNode(doc.Root, Nodes.IdProfesionalEges, string.IsNullOrWhiteSpace(eges) ? null : eges);
        SetNode(doc.Root, Nodes.MatriculaNacionalAuxiliar, string.IsNullOrWhiteSpace(matNacAux) ? null : matNacAux);
        SetNode(doc.Root, Nodes.MatriculaProvincialAuxiliar, string.IsNullOrWhiteSpace(matProvAux) ? null : matProvAux);
        SetNode(doc.Root, Nodes.EstadoProfesional, string.IsNullOrWhiteSpace(estadoProfesional) ? null : estadoProfesional);

        const string updateSql = "UPDATE EntityRole SET ConsolidatedXML = @xml WHERE EntRoleID = @entRoleId";
        await conn.ExecuteAsync(new CommandDefinition(
            updateSql, new { xml = doc.ToString(System.Xml.Linq.SaveOptions.DisableFormatting), entRoleId }, cancellationToken: ct));
    }

    /// <summary>
    /// Works only on direct children of the root. A null value removes the child; otherwise the
    /// child is created or its text replaced.
    /// </summary>
    private static void SetNode(XElement root, string name, string? value)
    {
        var el = root.Element(name);
        if (value is null) { el?.Remove(); return; }
        if (el is null) { root.Add(new XElement(name, value)); } else { el.Value = value; }
    }

    internal static string XmlLike(string node, string param) =>
        $" AND CAST(CONVERT(xml, EntityRole.ConsolidatedXML).value('({XmlNode}/{node})[1]', 'NVARCHAR(200)') AS NVARCHAR(200)) LIKE {param}";

    /// <summary>
    /// Names of the child elements of the role's XML root that this repository reads and writes.
    /// </summary>
    private static class Nodes
    {
        public const string Dni = "DNI";
        public const string CodProfesionalSisa = "CodProfesionalSisa";
        public const string IdProfesionalEges = "IdProfesionalEges";
        public const string MatriculaNacionalAuxiliar = "MatriculaNacionalAuxiliar";
        public const string MatriculaProvincialAuxiliar = "MatriculaProvincialAuxiliar";
        public const string EstadoRegistro = "EstadoRegistro";
        public const string FechaSolicitud = "FechaSolicitud";
        public const string FechaAprobacion = "FechaAprobacion";
        public const string EstadoProfesional = "EstadoProfesional";
    }
}
