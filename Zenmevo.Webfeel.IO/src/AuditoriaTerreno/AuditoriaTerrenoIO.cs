/*
 * Reads and writes field-audit data for hospital admissions, visits, discharges, the imported
 * census and provider–auditor relations, using the connection and optional transaction held by the
 * IO base class. Most methods build a SQL string, pass an anonymous parameter object to DapperIO
 * or to Dapper's connection extensions, and map the rows into model lists. Comma-separated act
 * type id strings are split and trimmed into lists for IN clauses. The census queries first
 * resolve which providers the user may audit today and filter by those names; they return an empty
 * list when the user is blank or has none. Census import needs a SqlConnection and runs bulk copy,
 * replacement batch and read-back in that order.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Models.AuditoriaTerreno;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO.AuditoriaTerreno
{
    /// <summary>
    /// Every query, command and bulk copy here passes the inherited _transaction, so a transaction
    /// given to the constructor spans all of them and committing it is left to the caller.
    /// </summary>
    public class AuditoriaTerrenoIO : IO
    {
        /// <summary>
        /// With the default null transaction, each statement runs on its own unless the SQL batch
        /// opens a transaction itself, as the census import does.
        /// </summary>
        public AuditoriaTerrenoIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        /// <summary>
        /// Returns raw dynamic rows (date, id, type and XMLData) for acts of the listed types in
        /// which erid takes part with participation type 10. For example, "11002, 11005 " becomes
        /// the list ["11002", "11005"]. A null argument becomes a one-element list holding an empty
        /// string.
        /// </summary>
        public async Task<IEnumerable<dynamic>> ObtenerInternacionesRawAsync(int erid, string actTypeIdInternacion)
        {
            // The join to Participation only filters; an act with more than one matching
            // participation row for the same erid comes back once per row.
            string query = @"
SELECT act.actdatefrom, act.actid, act.ActTypeID, act.XMLData
FROM act act
INNER JOIN Participation parti ON act.ActID = parti.ActID
WHERE act.ActTypeID IN @ActTypeIds
AND parti.participationtype = 10
AND parti.EntRoleID = @Erid";

            // The unparenthesised "IN @ActTypeIds" relies on Dapper expanding the list into one
            // parameter per element.
            return await DapperIO.QueryAsync<dynamic>(
                _connection,
                query,
                new
                {
                    Erid = erid,
                    ActTypeIds = (actTypeIdInternacion ?? "").Split(',').Select(x => x.Trim()).ToList()
                },
                _transaction);
        }

        /// <summary>
        /// Lists the patient's visit acts for one admission, newest first. The admission is matched
        /// against the first IdInternacion element found anywhere under ACT in the act's XMLData.
        /// Each act yields one row, and TieneAdjunto reports whether it has at least one outgoing
        /// ActRels link.
        /// </summary>
        public async Task<List<ActoAuditoriaTerreno>> ObtenerVisitasPacienteAsync(int erid, string idInternacion, string actTypeIdVisita)
        {
            // The LEFT JOIN to ActRels can give several rows per act, so GROUP BY with MAX folds
            // them into one. For example, an act with two related targets gives two joined rows
            // and TieneAdjunto 1, while an act with none gives one row whose NULL target yields 0.
            string query = @"
SELECT act.actid,
       MAX(act.actdatefrom) AS Actdatefrom,
       MAX(act.ActTypeID) AS ActTypeID,
       MAX(CASE WHEN actrel.actidtarget IS NOT NULL THEN 1 ELSE 0 END) AS TieneAdjunto
FROM act act
INNER JOIN Participation parti ON act.ActID = parti.ActID
LEFT JOIN ActRels actrel ON actrel.ActIDOrigin = act.actId
WHERE act.ActTypeID IN @ActTypeIds
AND parti.participationtype = 10
AND parti.EntRoleID = @Erid
AND act.XMLData.value('(//ACT/IdInternacion)[1]', 'nvarchar(30)') = @IdInternacion
GROUP BY act.actid
ORDER BY Actdatefrom DESC";

            // A null idInternacion is sent as an empty string, so it is compared as a value rather
            // than as NULL.
            var rows = await DapperIO.QueryAsync<dynamic>(
                _connection,
                query,
                new
                {
                    Erid = erid,
                    IdInternacion = idInternacion ?? "",
                    ActTypeIds = (actTypeIdVisita ?? "").Split(',').Select(x => x.Trim()).ToList()
                },
                _transaction);

            // Tipo is "Visita" when the row's type is one of the comma-separated ids in
            // actTypeIdVisita, with surrounding spaces ignored.
            return rows.Select(row => new ActoAuditoriaTerreno
            {
                Fecha = row.Actdatefrom?.ToString() ?? "",
                ActId = row.actid?.ToString() ?? "",
                TieneAdjunto = row.TieneAdjunto?.ToString() ?? "0",
                Tipo = (actTypeIdVisita ?? "").Split(',').Select(x => x.Trim()).Contains((string)row.ActTypeID?.ToString()) ? "Visita" : "Egreso"
            }).ToList();
        }

        /// <summary>
        /// Lists the patient's discharge acts for one admission, newest first, filtered by the
        /// actTypeIdEgreso list. CargoAdministrativo is 1 when the entity of the act's type-998
        /// participation also holds an EntityRole with RoleID 407, and 0 otherwise.
        /// </summary>
        public async Task<List<ActoAuditoriaTerreno>> ObtenerEgresosPacienteAsync(int erid, string idInternacion, string actTypeIdVisita, string actTypeIdEgreso)
        {
            // The three LEFT JOINs chain parti2, then EREntityID, then ERflag. A missing link at
            // any step leaves ERflag.EntityID NULL, which the CASE turns into 0. There is no GROUP
            // BY, so several matching participations repeat an act.
            string query = @"
SELECT act.actdatefrom, act.actid, act.ActTypeID,
       (CASE WHEN ERflag.EntityID IS NULL THEN 0 WHEN ERflag.EntityID IS NOT NULL THEN 1 END) AS CargoAdministrativo
FROM act act
INNER JOIN Participation parti ON act.ActID = parti.ActID
LEFT JOIN Participation parti2 ON act.ActID = parti2.ActID AND parti2.ParticipationType = 998
LEFT JOIN EntityRole EREntityID ON parti2.EntRoleID = EREntityID.EntRoleID
LEFT JOIN EntityRole ERflag ON EREntityID.EntityID = ERflag.EntityID AND ERflag.RoleID = 407
WHERE act.ActTypeID IN @ActTypeIds
AND parti.participationtype = 10
AND parti.EntRoleID = @Erid
AND act.XMLData.value('(//ACT/IdInternacion)[1]', 'nvarchar(30)') = @IdInternacion
ORDER BY act.actdatefrom DESC";

            // Only this call uses actTypeIdEgreso; the mapping below reads actTypeIdVisita.
            var rows = await DapperIO.QueryAsync<dynamic>(
                _connection,
                query,
                new
                {
                    Erid = erid,
                    IdInternacion = idInternacion ?? "",
                    ActTypeIds = (actTypeIdEgreso ?? "").Split(',').Select(x => x.Trim()).ToList()
                },
                _transaction);

            // Tipo is "Visita" when the row's type is one of the comma-separated ids in
            // actTypeIdVisita, even though the query filters by actTypeIdEgreso.
            return rows.Select(row => new ActoAuditoriaTerreno
            {
                Fecha = row.actdatefrom?.ToString() ?? "",
                ActId = row.actid?.ToString() ?? "",
                CargoAdministrativo = row.CargoAdministrativo?.ToString() ?? "0",
                Tipo = (actTypeIdVisita ?? "").Split(',').Select(x => x.Trim()).Contains((string)row.ActTypeID?.ToString()) ? "Visita" : "Egreso"
            }).ToList();
        }

        /// <summary>
        /// Returns distinct provider code and name pairs drawn from both PrestadoresCenso and
        /// Censo. Only providers whose trimmed name is in the user's allowed list are kept, ordered
        /// by name. Returns an empty list without touching those tables when the username is blank
        /// or the user has no allowed providers.
        /// </summary>
        public async Task<List<PrestadorCenso>> ObtenerPrestadoresCensoAsync(string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return new List<PrestadorCenso>();
            }

            // DateTime.Today is local midnight, and the helper's relation window is compared
            // against it. A relation with DateTo later today still counts. A relation with
            // DateFrom later today does not count yet, because that value is greater than
            // midnight.
            var prestadoresPermitidos = await ObtenerPrestadoresPermitidosPorUsuarioAsync(username, DateTime.Today);
            // Returning here skips the provider query entirely when there is nothing to match
            // against.
            if (prestadoresPermitidos.Count == 0)
            {
                return new List<PrestadorCenso>();
            }

            // UNION ALL keeps rows from both tables, then DISTINCT removes repeats of the same
            // code and name pair. A name listed under two codes still gives two rows. The trimmed
            // name is compared case- and accent-insensitively, so "clinica" in the allowed list
            // matches "CLÍNICA " in the data. Rows without a code are dropped.
            string query = @"
SELECT DISTINCT x.CodPrestador, x.Prestador
FROM (
    SELECT CodPrestador, Prestador
    FROM dbo.PrestadoresCenso

    UNION ALL

    SELECT CodPrestador, Prestador
    FROM dbo.Censo
) x
WHERE x.CodPrestador IS NOT NULL
  AND LTRIM(RTRIM(x.Prestador)) COLLATE Latin1_General_CI_AI IN @PrestadoresPermitidos
ORDER BY x.Prestador";

            // Columns are mapped to PrestadorCenso properties by name.
            return (await DapperIO.QueryAsync<PrestadorCenso>(
                _connection,
                query,
                new { PrestadoresPermitidos = prestadoresPermitidos },
                _transaction)).ToList();
        }

        /// <summary>
        /// Returns census rows from Censo for the providers the user may audit today, and for one
        /// provider code when codPrestador is given. It applies the same blank-user and no-provider
        /// early returns as the provider list. The rows are sorted by the numeric value of Dias,
        /// highest first, then by DateFrom.
        /// </summary>
        public async Task<List<CensoInternado>> ObtenerCensoInternadosAsync(string codPrestador, string username)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return new List<CensoInternado>();
            }

            var prestadoresPermitidos = await ObtenerPrestadoresPermitidosPorUsuarioAsync(username, DateTime.Today);
            if (prestadoresPermitidos.Count == 0)
            {
                return new List<CensoInternado>();
            }

            // An empty or null code leaves this fragment blank, so no provider-code filter is
            // applied. Only these fixed fragments are interpolated into the SQL; the values
            // themselves travel as parameters.
            string prestadorWhere = string.IsNullOrEmpty(codPrestador) ? "" : "AND CodPrestador = @CodPrestador";
            string prestadorPermitidoWhere = "AND LTRIM(RTRIM(Prestador)) COLLATE Latin1_General_CI_AI IN @PrestadoresPermitidos";

            // DateInternacion keeps the part of DateFrom before the first space, so "dd/mm/yyyy
            // hh:mm" becomes "dd/mm/yyyy", and a value without a space is kept whole. The Dias
            // sort trims the text and swaps a comma for a dot before converting, so "3,5" sorts as
            // 3.5. Text that fails conversion becomes NULL and goes last in a descending sort.
            string query = $@"
SELECT Orden, Tipo, SubTipo, Afiliado, Patient, DOB, Edad,
       PlanM, PlanO, PlanLinea, DateFrom,
       CASE 
            WHEN CHARINDEX(' ', DateFrom) > 0 
            THEN LTRIM(RTRIM(LEFT(DateFrom, CHARINDEX(' ', DateFrom) - 1))) 
            ELSE DateFrom 
       END AS DateInternacion,
       DateTo, Dias, DiasUTI,
       TipoDiag, DiagManual, Diagnostico, UserID, DateCarga,
       Status, DateStatus, Interviniente, Prestador, CodPrestador,
       Localidad, Sistema, Observaciones, OrdenTipo, Area, Llamado,
       Observaciones2, Cirugia, Observaciones3, OS, SEX, Auditor,
       PatientID, PatientERID
FROM Censo
WHERE 1=1
{prestadorWhere}
{prestadorPermitidoWhere}
ORDER BY
    TRY_CONVERT(decimal(18, 2), REPLACE(LTRIM(RTRIM(Dias)), ',', '.')) DESC,
    DateFrom DESC";

            // CodPrestador is sent as null when it is not used, since the SQL then does not
            // reference it.
            return (await DapperIO.QueryAsync<CensoInternado>(
                _connection,
                query,
                new
                {
                    CodPrestador = string.IsNullOrEmpty(codPrestador) ? null : codPrestador,
                    PrestadoresPermitidos = prestadoresPermitidos
                },
                _transaction)).ToList();
        }

        /// <summary>
        /// Collects the names of the providers linked to the user's entity by 'Audita_a' relations
        /// whose related role is 40304 and whose date window contains fecha. Each name is the first
        /// non-empty value among DENOMINACION, NOMBRE, NAME and DESCRIPTION, read by dbo.valores
        /// from the related entity role's ConsolidatedXML. Relations that yield no name are
        /// skipped.
        /// </summary>
        private async Task<List<string>> ObtenerPrestadoresPermitidosPorUsuarioAsync(string username, DateTime fecha)
        {
            // The same expression is spliced twice into the query, once to select the name and
            // once to reject blank names, so both places must stay identical.
            string prestadorDescriptionExpr = @"COALESCE(
NULLIF(dbo.valores('DENOMINACION', ERHijo.ConsolidatedXML), ''),
NULLIF(dbo.valores('NOMBRE', ERHijo.ConsolidatedXML), ''),
NULLIF(dbo.valores('NAME', ERHijo.ConsolidatedXML), ''),
NULLIF(dbo.valores('DESCRIPTION', ERHijo.ConsolidatedXML), ''),
''
)";

            string query = $@"
SELECT DISTINCT LTRIM(RTRIM({prestadorDescriptionExpr})) AS Prestador
FROM USUARIOS u
INNER JOIN EntityRelation rel ON rel.EntityID = u.EntityID
INNER JOIN EntityRole ERHijo ON ERHijo.EntityID = rel.EntityRelatedID
WHERE u.ID_Usuario = @Username
  AND rel.RelationType = 'Audita_a'
  AND rel.RolRelatedID = 40304
  AND (rel.DateTo IS NULL OR rel.DateTo >= @Fecha)
  AND (rel.DateFrom IS NULL OR rel.DateFrom <= @Fecha)
  AND LTRIM(RTRIM({prestadorDescriptionExpr})) <> ''";

            // After the SQL DISTINCT, the C# pass trims again, drops null or empty values and
            // removes exact duplicates with ordinal comparison. The result feeds the IN lists of
            // the census queries.
            return (await DapperIO.QueryAsync<string>(
                _connection,
                query,
                new { Username = username, Fecha = fecha },
                _transaction))
                .Select(x => (x ?? string.Empty).Trim())
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// Counts the active 'Audita_a' relations to role 40304 for the user on the given date.
        /// Unlike the name helper, it does not require the related provider to have a name. So it
        /// can return true for a user whose allowed-provider list comes back empty.
        /// </summary>
        public async Task<bool> UsuarioTienePrestadoresAsignadosAsync(string username, DateTime fecha)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                return false;
            }

            string query = @"
SELECT COUNT(1)
FROM USUARIOS u
INNER JOIN EntityRelation rel ON rel.EntityID = u.EntityID
WHERE u.ID_Usuario = @Username
  AND rel.RelationType = 'Audita_a'
  AND rel.RolRelatedID = 40304
  AND (rel.DateTo IS NULL OR rel.DateTo >= @Fecha)
  AND (rel.DateFrom IS NULL OR rel.DateFrom <= @Fecha)";

            // COUNT always returns exactly one row, which QuerySingleAsync requires.
            int total = await DapperIO.QuerySingleAsync<int>(
                _connection,
                query,
                new { Username = username, Fecha = fecha },
                _transaction);

            return total > 0;
        }

        /// <summary>
        /// Builds the admission report for admissions whose parsed date falls within [dateFrom,
        /// dateTo]. For each admission it adds the latest discharge, the final destination, the
        /// length of stay, the number of visits in the range, and the names of the type-998
        /// participants of the admission and discharge acts. The whole report is one SQL batch that
        /// stages data in four temp tables and drops them at the end.
        /// </summary>
        public async Task<List<ReporteListaInternacion>> ObtenerReporteListaInternacionesAsync(DateTime dateFrom, DateTime dateTo)
        {
            // #internaciones keeps only the act with the highest ActSequenceID for each patient
            // and IdInternacion, falling back to ActID when IdInternacion is empty.
            // FechaInternacionDT first rearranges a "dd/mm/yyyy" Fecha into "yyyymmdd" for style
            // 112. It then tries styles 103, 120 and 126 and finally a plain conversion, and the
            // first non-NULL result wins. #ultEgreso picks the latest discharge act for each
            // patient and admission. #egresos loads its details and drops rows without an
            // IdInternacion.
            string query = @"
DECLARE @ActInternacion AS INT = 11002;

;WITH internacionesBase AS (
    SELECT act.ActSequenceID
         , act.actid
         , p.entroleid PatientERID
         , person.entityid AS PatientID
         , RTRIM(person.surnames + ' ' + ISNULL(person.names, '')) Patient
         , person.DOB
         , person.Sex
         , xmldata.value('(/ACT/IdInternacion/text())[1]','varchar(50)') IdInternacion
         , xmldata.value('(/ACT/Prestador/text())[1]','nvarchar(max)') Prestador
         , xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)') Fecha
         , xmldata.value('(/ACT/FechaEgreso/text())[1]','varchar(10)') FechaEgreso
         , xmldata.value('(/ACT/OBSERVACIONES/text())[1]','nvarchar(max)') OBSERVACIONES
         , COALESCE(
               TRY_CONVERT(datetime, RIGHT(xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)'),4) + SUBSTRING(xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)'),4,2) + LEFT(xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)'),2), 112),
               TRY_CONVERT(datetime, xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)'), 103),
               TRY_CONVERT(datetime, xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)'), 120),
               TRY_CONVERT(datetime, xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)'), 126),
               TRY_CONVERT(datetime, xmldata.value('(/ACT/Fecha/text())[1]','varchar(10)'))
           ) AS FechaInternacionDT
    FROM act
    INNER JOIN participation p ON act.actid = p.actid
    INNER JOIN entityrole er ON er.entroleid = p.entroleid AND er.roleid IN (10,11)
    INNER JOIN person ON person.entityid = er.entityid
    WHERE act.acttypeid = @ActInternacion
), internacionesRanked AS (
    SELECT i.*,
           ROW_NUMBER() OVER (
               PARTITION BY i.PatientERID, COALESCE(NULLIF(i.IdInternacion, ''), CONVERT(varchar(50), i.ActID))
               ORDER BY i.ActSequenceID DESC
           ) AS rn
    FROM internacionesBase i
)
SELECT ActSequenceID
     , ActID
     , PatientERID
     , PatientID
     , Patient
     , DOB
     , Sex
     , IdInternacion
     , Prestador
     , Fecha
     , FechaEgreso
     , OBSERVACIONES
     , FechaInternacionDT
INTO #internaciones
FROM internacionesRanked
WHERE rn = 1;

DECLARE @ActEgreso AS INT = 11001;

SELECT x.PatientERID, x.IdInternacion, MAX(x.actsequenceID) ultEgreso
INTO #ultEgreso
FROM (
    SELECT p.entroleid PatientERID
         , act.xmldata.value('(/ACT/IdInternacion/text())[1]','varchar(50)') IdInternacion
         , act.actSequenceid
    FROM act
    INNER JOIN participation p ON p.actid = act.actid
    INNER JOIN entityrole er ON er.entroleid = p.entroleid AND er.roleid IN (10,11)
    WHERE act.acttypeid = @ActEgreso
) x
GROUP BY x.PatientERID, x.IdInternacion;

SELECT act.ActSequenceID
     , act.actid
     , p.entroleid PatientERID
     , person.entityid AS PatientID
     , RTRIM(person.surnames + ' ' + ISNULL(person.names, '')) Patient
     , xmldata.value('(/ACT/IdInternacion/text())[1]','varchar(50)') IdInternacion
     , xmldata.value('(/ACT/IdOrden/text())[1]','varchar(50)') IdOrden
     , xmldata.value('(/ACT/DiagnosticoConfirmado/Assesment/text())[1]','nvarchar(max)') DiagnosticoConfirmado
     , COALESCE(
           TRY_CONVERT(datetime, xmldata.value('(/ACT/DictamenAuditoria/DictamenFinal_Det/DestinoFinal_ALTA_Desde/text())[1]','varchar(24)'), 103),
           TRY_CONVERT(datetime, xmldata.value('(/ACT/DictamenAuditoria/DictamenFinal_Det/DestinoFinal_ALTA_Desde/text())[1]','varchar(24)'), 120),
           TRY_CONVERT(datetime, xmldata.value('(/ACT/DictamenAuditoria/DictamenFinal_Det/DestinoFinal_ALTA_Desde/text())[1]','varchar(24)'), 126),
           TRY_CONVERT(datetime, xmldata.value('(/ACT/DictamenAuditoria/DictamenFinal_Det/DestinoFinal_ALTA_Desde/text())[1]','varchar(24)'))
       ) FechaEgreso
     , xmldata.value('(/ACT/DictamenAuditoria//DestinoFinal_ALTA/text())[1]','varchar(5)') Destino_ALTA
     , xmldata.value('(/ACT/DictamenAuditoria//DestinoFinal_CED/text())[1]','varchar(5)') Destino_CED
     , xmldata.value('(/ACT/DictamenAuditoria//DestinoFinal_TercerNivel/text())[1]','varchar(5)') Destino_TERCERNIVEL
     , xmldata.value('(/ACT/DictamenAuditoria//DestinoFinal_PSI/text())[1]','varchar(5)') Destino_PSI
     , xmldata.value('(/ACT/DictamenAuditoria//DestinoFinal_DERPOLI/text())[1]','varchar(5)') Destino_DERIVACION
     , xmldata.value('(/ACT/DictamenAuditoria//DestinoFinal_3ER/text())[1]','varchar(5)') Destino_OBITO
INTO #egresos
FROM #ultEgreso ue
INNER JOIN act ON act.actsequenceid = ue.UltEgreso
INNER JOIN participation p ON act.actid = p.actid
INNER JOIN entityrole er ON er.entroleid = p.entroleid AND er.roleid IN (10,11)
INNER JOIN person ON person.entityid = er.entityid
WHERE act.acttypeid = @ActEgreso;

DELETE FROM #egresos WHERE idInternacion IS NULL;

DECLARE @ActVisita AS INT = 11000;

SELECT act.ActSequenceID
     , act.actid
     , act.actdatefrom FechaVisita
     , p.entroleid PatientERID
     , person.entityid AS PatientID
     , RTRIM(person.surnames + ' ' + ISNULL(person.names, '')) Patient
     , xmldata.value('(/ACT/IdInternacion/text())[1]','varchar(50)') IdInternacion
INTO #visitas
FROM act
INNER JOIN participation p ON act.actid = p.actid
INNER JOIN entityrole er ON er.entroleid = p.entroleid AND er.roleid IN (10,11)
INNER JOIN person ON person.entityid = er.entityid
WHERE act.acttypeid = @ActVisita
  AND act.actdatefrom BETWEEN @DateFrom AND @DateTo
ORDER BY actsequenceid DESC;

SELECT i.ActSequenceID AS I_ActSequenceID
     , i.ActID AS I_ActID
     , i.PatientERID
     , i.PatientID
     , i.Patient
     , i.DOB
     , i.Sex
     , i.IdInternacion
     , e.IdOrden
     , i.Prestador
     , i.FechaInternacionDT AS FechaInternacion
     , e.FechaEgreso
     , e.DiagnosticoConfirmado DiagnosticoEgreso
     , i.Observaciones
     , CASE WHEN e.FechaEgreso IS NULL THEN 'Continua Internación'
            WHEN e.Destino_Alta = 'true' THEN 'ALTA Domicilio'
            WHEN e.Destino_CED = 'true' THEN 'CED'
            WHEN e.Destino_TercerNivel = 'true' THEN 'Tercer Nivel'
            WHEN e.Destino_Psi = 'true' THEN 'Derivacion Institucion Psi'
            WHEN e.Destino_Derivacion = 'true' THEN 'Derivacion Polivalente'
            WHEN e.Destino_Obito = 'true' THEN 'Óbito'
            ELSE 'Sin Destino Definido'
       END AS DestinoFinal
     , CASE WHEN e.fechaegreso IS NULL THEN DATEDIFF(d, i.FechaInternacionDT, GETDATE())
            ELSE DATEDIFF(d, i.FechaInternacionDT, e.fechaegreso)
       END Dias
     , QTDVisitas = (
            SELECT COUNT(DISTINCT v.ActSequenceID)
            FROM #visitas v
            WHERE i.IdInternacion = v.IdInternacion
              AND i.PatientERID = v.PatientERID
       )
     , UserEgreso = (
            SELECT RTRIM(Uperson.surnames + ' ' + ISNULL(Uperson.names,''))
            FROM participation Up
            INNER JOIN entityrole Uer ON Uer.EntRoleID = Up.entroleid
            INNER JOIN person UPerson ON Uperson.entityid = Uer.entityid
            WHERE Up.actid = e.actid
              AND Up.ParticipationType = 998
       )
     , UserInternacion = (
            SELECT RTRIM(Iperson.surnames + ' ' + ISNULL(Iperson.names,''))
            FROM participation IntP
            INNER JOIN entityrole Ier ON Ier.EntRoleID = Intp.entroleid
            INNER JOIN person IPerson ON Iperson.entityid = Ier.entityid
            WHERE Intp.actid = i.actid
              AND Intp.ParticipationType = 998
       )
FROM #internaciones i
LEFT JOIN #egresos e
  ON i.PatientERID = e.PatientERID
 AND i.IdInternacion = e.IdInternacion
WHERE i.FechaInternacionDT BETWEEN @DateFrom AND @DateTo
ORDER BY i.Prestador,
         i.FechaInternacionDT ASC,
         i.Patient;

DROP TABLE #internaciones;
DROP TABLE #egresos;
DROP TABLE #visitas;
DROP TABLE #ultEgreso;
";

            // In the final SELECT, DestinoFinal takes the first flag equal to 'true' in the listed
            // order, or reports a continuing stay when there is no discharge date. Dias counts day
            // boundaries up to the discharge or up to now. QTDVisitas counts only visits within
            // the same date range. The UserEgreso and UserInternacion subqueries must find at most
            // one type-998 participation per act, or SQL Server raises an error. A longer command
            // timeout of 480 is passed for this batch.
            return (await DapperIO.QueryAsync<ReporteListaInternacion>(
                _connection,
                query,
                new { DateFrom = dateFrom, DateTo = dateTo },
                _transaction,
                commandTimeout: 480)).ToList();
        }

        /// <summary>
        /// Replaces the census. The input rows are copied by position into a 38-column string
        /// table, bulk-loaded into Censo_Temp, and moved into Censo by a SQL batch, and then the
        /// Censo_Temp rows are returned. A null or empty table returns an empty list before any
        /// database work.
        /// </summary>
        public async Task<List<CensoInternado>> ImportarCensoAsync(DataTable dataTable)
        {
            if (dataTable == null || dataTable.Rows.Count == 0)
            {
                return new List<CensoInternado>();
            }

            // Mapear las filas del DataTable a un formato consistente
            DataTable tempTable = new DataTable();
            // The order of these names matters: input column i is copied into the column named
            // here at position i, whatever the input's own column names are.
            string[] columnNames = new string[]
            {
                "Orden", "Tipo", "SubTipo", "Afiliado", "Patient", "DOB", "Edad",
                "PlanM", "PlanO", "PlanLinea", "DateFrom", "DateTo", "Dias", "DiasUTI",
                "TipoDiag", "DiagManual", "Diagnostico", "UserID", "DateCarga",
                "Status", "DateStatus", "Interviniente", "Prestador", "CodPrestador",
                "Localidad", "Sistema", "Observaciones", "OrdenTipo", "Area", "Llamado",
                "Observaciones2", "Cirugia", "Observaciones3", "OS", "SEX", "Auditor",
                "PatientID", "PatientERID"
            };

            foreach (var col in columnNames)
            {
                tempTable.Columns.Add(col, typeof(string));
            }

            foreach (DataRow row in dataTable.Rows)
            {
                DataRow newRow = tempTable.NewRow();
                // The loop stops at whichever is shorter. An input with 40 columns loses its last
                // two, and one with 30 columns leaves the last 8 target columns unset, as DBNull.
                for (int i = 0; i < columnNames.Length && i < row.ItemArray.Length; i++)
                {
                    newRow[i] = row[i] ?? "";
                }
                tempTable.Rows.Add(newRow);
            }

            tempTable.AcceptChanges();

            // Obtener SqlConnection del IDbConnection
            System.Data.SqlClient.SqlConnection sqlConnection = _connection as System.Data.SqlClient.SqlConnection;
            // This check runs before the connection is opened or any table is touched, so a
            // non-SQL Server connection fails with nothing changed.
            if (sqlConnection == null)
            {
                throw new InvalidOperationException("La conexión debe ser una SqlConnection para usar SqlBulkCopy");
            }

            try
            {
                // Abrir conexión si está cerrada
                if (sqlConnection.State != System.Data.ConnectionState.Open)
                {
                    // A connection opened here is left open when the method returns.
                    await sqlConnection.OpenAsync();
                }

                // Vaciar la tabla temporal en la BD
                System.Data.SqlClient.SqlCommand cmd = sqlConnection.CreateCommand();

                try
                {
                    // Censo_Temp is emptied first so that both the bulk copy and the final
                    // read-back see only this import's rows.
                    cmd.CommandText = @"DELETE FROM Censo_Temp";
                    if (_transaction != null)
                        cmd.Transaction = _transaction as System.Data.SqlClient.SqlTransaction;

                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    if (cmd != null)
                        cmd.Dispose();
                }

                // Usar SqlBulkCopy para insertar datos de forma masiva
                using (System.Data.SqlClient.SqlBulkCopy bulkCopy = new System.Data.SqlClient.SqlBulkCopy(sqlConnection, System.Data.SqlClient.SqlBulkCopyOptions.Default, _transaction as System.Data.SqlClient.SqlTransaction))
                {
                    bulkCopy.DestinationTableName = "Censo_Temp";
                    // SqlBulkCopy.BulkCopyTimeout is in seconds.
                    bulkCopy.BulkCopyTimeout = 1000;

                    // Mapear columnas
                    foreach (var col in columnNames)
                    {
                        // Mapping by name requires Censo_Temp to have a column with each of these
                        // names.
                        bulkCopy.ColumnMappings.Add(col, col);
                    }

                    // Ejecutar la inserción masiva
                    await bulkCopy.WriteToServerAsync(tempTable);
                }

                // Ejecutar el SQL que hace la lógica de limpieza + inserción + recuperación
                string query = @"
DECLARE @tc INT = @@TRANCOUNT;
BEGIN TRY
IF @tc = 0 BEGIN TRANSACTION;

-- PASO1: BackUp anterior (guardar toda la tabla actual antes de limpiar)
INSERT INTO Censo_Back (orden, Patient, Afiliado, DOB, SEX, DateFrom, DateTo, PatientID, PatientERID, Userid)
SELECT orden, Patient, Afiliado, DOB, SEX, DateFrom, DateTo, PatientID, PatientERID, UserID
FROM Censo;

-- PASO2: Limpiar la tabla Censo completamente (tabla NO-HISTÓRICA)
DELETE FROM Censo;

-- PASO3: Insert todos los datos de la nueva importación
INSERT INTO Censo
(Orden, Tipo, SubTipo, Afiliado, Patient, DOB, Edad, PlanM, PlanO, PlanLinea, DateFrom, DateTo, 
 Dias, DiasUTI, TipoDiag, DiagManual, Diagnostico, UserID, DateCarga, Status, DateStatus, 
 Interviniente, Prestador, CodPrestador, Localidad, Sistema, Observaciones, OrdenTipo, Area, 
 Llamado, Observaciones2, Cirugia, Observaciones3, OS, SEX, Auditor, PatientID, PatientERID)
SELECT Orden, Tipo, SubTipo, Afiliado, Patient, DOB, Edad, PlanM, PlanO, PlanLinea, DateFrom, 
       DateTo, Dias, DiasUTI, TipoDiag, DiagManual, Diagnostico, UserID, DateCarga, Status, 
       DateStatus, Interviniente, Prestador, CodPrestador, Localidad, Sistema, Observaciones, 
       OrdenTipo, Area, Llamado, Observaciones2, Cirugia, Observaciones3, OS, SEX, Auditor,
       PatientID, PatientERID
FROM Censo_Temp;

-- PASO4: Update PatientID desde el backup (para recuperar datos históricos cuando sea posible)
UPDATE Censo
SET PatientID = rb.PatientID
FROM Censo r
INNER JOIN Censo_Back rb ON rb.Afiliado = r.Afiliado 
    AND rb.DOB = r.DOB
    AND rb.Patient = r.Patient
    AND ISNULL(rb.PatientID, '') <> ''
WHERE ISNULL(r.PatientID, '') = '';

IF @tc = 0 COMMIT TRANSACTION;
END TRY
BEGIN CATCH
IF @tc = 0 AND @@TRANCOUNT > 0 ROLLBACK TRANSACTION;
THROW;
END CATCH
";

                // The batch saves @@TRANCOUNT and opens, commits or rolls back its own transaction
                // only when none is active, so under the caller's _transaction it leaves commit to
                // the caller. It appends the current Censo rows to Censo_Back, empties Censo and
                // copies Censo_Temp into it. It then fills blank PatientIDs from backup rows with
                // the same Afiliado, DOB and Patient. When several backup rows match, UPDATE…FROM
                // takes one with no defined choice. THROW re-raises, so ExecuteNonQueryAsync
                // fails.
                cmd = sqlConnection.CreateCommand();
                try
                {
                    cmd.CommandText = query;
                    // SqlCommand.CommandTimeout is in seconds.
                    cmd.CommandTimeout = 12000;
                    if (_transaction != null)
                        cmd.Transaction = _transaction as System.Data.SqlClient.SqlTransaction;

                    await cmd.ExecuteNonQueryAsync();
                }
                finally
                {
                    if (cmd != null)
                        cmd.Dispose();
                }
            }
            catch (Exception)
            {
                throw;
            }

            // Recuperar los datos importados
            string selectQuery = @"
SELECT Orden, Tipo, SubTipo, Afiliado, Patient, DOB, Edad,
       PlanM, PlanO, PlanLinea, DateFrom,
       CASE 
            WHEN CHARINDEX(' ', DateFrom) > 0 
            THEN LTRIM(RTRIM(LEFT(DateFrom, CHARINDEX(' ', DateFrom) - 1))) 
            ELSE DateFrom 
       END AS DateInternacion,
       DateTo, Dias, DiasUTI,
       TipoDiag, DiagManual, Diagnostico, UserID, DateCarga,
       Status, DateStatus, Interviniente, Prestador, CodPrestador,
       Localidad, Sistema, Observaciones, OrdenTipo, Area, Llamado,
       Observaciones2, Cirugia, Observaciones3, OS, SEX, Auditor,
       PatientID, PatientERID
FROM Censo_Temp
ORDER BY DateFrom DESC";

            // The read-back comes from Censo_Temp, so the returned rows do not include the
            // PatientID values the batch restored in Censo. DateInternacion is derived the same
            // way as in ObtenerCensoInternadosAsync.
            return (await DapperIO.QueryAsync<CensoInternado>(_connection, selectQuery, null, _transaction)).ToList();
        }

        /// <summary>
        /// Paged search. A negative start becomes 0 and a limit of 0 or less becomes 20. A
        /// non-blank query is wrapped as %query% for LIKE. The AuditorFenrolor role and role 480
        /// are searched by person name, all others by the role description fallback.
        /// </summary>
        public async Task<ResultadoPaginadoAuditoriaTerreno<EntidadRelacionAuditoriaTerreno>> ObtenerEntidadesRelacionAsync(int roleId, DateTime fecha, string query, int start, int limit)
        {
            int skip = start < 0 ? 0 : start;
            int take = limit <= 0 ? 20 : limit;
            // Any % or _ typed in the query keeps its LIKE wildcard meaning inside the pattern.
            string pattern = string.IsNullOrWhiteSpace(query) ? null : ("%" + query + "%");

            // This branch starts from Person and keeps only people holding the role, so a person
            // with two EntityRole rows for the role appears twice. Without ISNULL, a NULL Names
            // makes the whole name NULL. Such a person then never matches a search pattern.
            if (roleId == (int)Enums.Roles.AuditorFenrolor || roleId == 480)
            {
                var personWhere = @"
WHERE EntityRole.RoleID = @RoleID
  AND (@Query IS NULL OR (Person.SurNames + ' ' + Person.Names) LIKE @Query)";

                var personCountSql = @"
SELECT COUNT(1)
FROM Person
LEFT JOIN EntityRole ON Person.EntityID = EntityRole.EntityID
" + personWhere;

                // OFFSET and FETCH page over the Descripcion order. For example, start 40 and
                // limit 20 return the 41st to 60th rows, while the count query ignores paging and
                // reports the full total.
                var personDataSql = @"
SELECT Person.EntityID,
       EntityRole.RoleID,
       (Person.SurNames + ' ' + Person.Names) AS Descripcion
FROM Person
LEFT JOIN EntityRole ON Person.EntityID = EntityRole.EntityID
" + personWhere + @"
ORDER BY Descripcion
OFFSET @Start ROWS FETCH NEXT @Limit ROWS ONLY";

                var personParameters = new { RoleID = roleId, Query = pattern, Start = skip, Limit = take };
                int personTotal = await DapperIO.QuerySingleAsync<int>(
                    _connection,
                    personCountSql,
                    personParameters,
                    _transaction);

                var personItems = (await DapperIO.QueryAsync<EntidadRelacionAuditoriaTerreno>(
                    _connection,
                    personDataSql,
                    personParameters,
                    _transaction)).ToList();

                return new ResultadoPaginadoAuditoriaTerreno<EntidadRelacionAuditoriaTerreno>
                {
                    Cantidad = personTotal,
                Items = personItems
                };
            }

            // The description is the trimmed person name when there is one, otherwise the first
            // non-empty XML value. If none exists it is '', which can never match a non-null
            // pattern such as '%abc%'.
            string roleDescripcionExpr = @"COALESCE(
NULLIF(LTRIM(RTRIM(Person.SurNames + ' ' + ISNULL(Person.Names, ''))), ''),
NULLIF(dbo.valores('DENOMINACION', EntityRole.ConsolidatedXML), ''),
NULLIF(dbo.valores('NOMBRE', EntityRole.ConsolidatedXML), ''),
NULLIF(dbo.valores('NAME', EntityRole.ConsolidatedXML), ''),
NULLIF(dbo.valores('DESCRIPTION', EntityRole.ConsolidatedXML), ''),
''
)";

            // The same expression is used for filtering and, through the Descripcion alias, for
            // sorting, so the search and the ordering use the same text.
            var roleWhere = @"
WHERE EntityRole.RoleID = @RoleID
  AND (@Query IS NULL OR " + roleDescripcionExpr + @" LIKE @Query)";

            var roleCountSql = @"
SELECT COUNT(1)
FROM EntityRole
LEFT JOIN Person ON Person.EntityID = EntityRole.EntityID
" + roleWhere;

            var roleDataSql = @"
SELECT EntityRole.EntityID,
       EntityRole.RoleID,
       " + roleDescripcionExpr + @" AS Descripcion
FROM EntityRole
LEFT JOIN Person ON Person.EntityID = EntityRole.EntityID
" + roleWhere + @"
ORDER BY Descripcion
OFFSET @Start ROWS FETCH NEXT @Limit ROWS ONLY";

            var roleParameters = new { RoleID = roleId, Query = pattern, Start = skip, Limit = take };
            int roleTotal = await DapperIO.QuerySingleAsync<int>(
                _connection,
                roleCountSql,
                roleParameters,
                _transaction);

            var roleItems = (await DapperIO.QueryAsync<EntidadRelacionAuditoriaTerreno>(
                _connection,
                roleDataSql,
                roleParameters,
                _transaction)).ToList();

            return new ResultadoPaginadoAuditoriaTerreno<EntidadRelacionAuditoriaTerreno>
            {
                Cantidad = roleTotal,
                Items = roleItems
            };
        }

        /// <summary>
        /// Returns one page of relations from the parent entity with the given relation type and
        /// related role that are active on fecha, each with a provider name taken from the related
        /// entity role's XML. The start and limit are normalised like the entity search, but the
        /// default page size is 25.
        /// </summary>
        public async Task<ResultadoPaginadoAuditoriaTerreno<RelacionPrestadorAuditor>> ObtenerRelacionesPrestadorAuditorAsync(int roleIdHijo, DateTime fecha, string entityIdPadre, string relationType, int start, int limit)
        {
            int skip = start < 0 ? 0 : start;
            int take = limit <= 0 ? 25 : limit;
            string prestadorDescriptionExpr = @"COALESCE(
NULLIF(dbo.valores('DENOMINACION', ERHijo.ConsolidatedXML), ''),
NULLIF(dbo.valores('NOMBRE', ERHijo.ConsolidatedXML), ''),
NULLIF(dbo.valores('NAME', ERHijo.ConsolidatedXML), ''),
NULLIF(dbo.valores('DESCRIPTION', ERHijo.ConsolidatedXML), ''),
''
)";

            // A NULL DateFrom or DateTo leaves that side of the window open, and both bounds are
            // inclusive.
            var whereSql = @"
WHERE (EntityRelation.DateTo IS NULL OR EntityRelation.DateTo >= @Fecha)
  AND (EntityRelation.DateFrom IS NULL OR EntityRelation.DateFrom <= @Fecha)
  AND EntityRelation.EntityID = @EntityIDPadre
  AND EntityRelation.RelationType = @RelationType
  AND EntityRelation.RolRelatedID = @RoleIDHijo";

            // The count uses the same LEFT JOIN as the data query, so a related entity with
            // several EntityRole rows repeats its relation in both the count and the page.
            var countSql = @"
SELECT COUNT(1)
FROM EntityRelation
LEFT JOIN EntityRole ERHijo ON EntityRelation.EntityRelatedID = ERHijo.EntityID
" + whereSql;

            var dataSql = @"
SELECT EntityRelation.idRelation AS IdRelation,
       EntityRelation.EntityID,
       EntityRelation.RolID,
       EntityRelation.EntityRelatedID,
       EntityRelation.RolRelatedID,
       EntityRelation.XMLData,
       EntityRelation.RelationType,
       EntityRelation.DateFrom,
       EntityRelation.DateTo,
       " + prestadorDescriptionExpr + @" AS Descripcion
FROM EntityRelation
LEFT JOIN EntityRole ERHijo ON EntityRelation.EntityRelatedID = ERHijo.EntityID
" + whereSql + @"
ORDER BY Descripcion
OFFSET @Start ROWS FETCH NEXT @Limit ROWS ONLY";

            var parameters = new
            {
                RoleIDHijo = roleIdHijo,
                Fecha = fecha,
                EntityIDPadre = entityIdPadre,
                RelationType = relationType,
                Start = skip,
                Limit = take
            };

            int total = await DapperIO.QuerySingleAsync<int>(_connection, countSql, parameters, _transaction);
            var items = (await DapperIO.QueryAsync<RelacionPrestadorAuditor>(_connection, dataSql, parameters, _transaction)).ToList();

            return new ResultadoPaginadoAuditoriaTerreno<RelacionPrestadorAuditor>
            {
                Cantidad = total,
                Items = items
            };
        }

        /// <summary>
        /// Saves a relation and returns its id: an update when IdRelation is positive, otherwise an
        /// insert. XMLData is not written by either statement.
        /// </summary>
        public async Task<int> GrabarRelacionPrestadorAuditorAsync(RelacionPrestadorAuditor relacion)
        {
            if (relacion == null)
            {
                throw new ArgumentNullException(nameof(relacion));
            }

            string sql;
            // An IdRelation of 0 or less inserts. On update, the passed IdRelation is echoed back
            // even if no row had that id.
            if (relacion.IdRelation > 0)
            {
                sql = @"
UPDATE [dbo].[EntityRelation]
   SET [EntityID] = @EntityID
     , [RolID] = @RolID
     , [EntityRelatedID] = @EntityRelatedID
     , [RolRelatedID] = @RolRelatedID
     , [RelationType] = @RelationType
     , [DateFrom] = @DateFrom
     , [DateTo] = @DateTo
 WHERE idRelation = @IdRelation;

SELECT CAST(@IdRelation AS INT);";
            }
            else
            {
                sql = @"
INSERT INTO [dbo].[EntityRelation]
           ([EntityID]
           ,[RolID]
           ,[EntityRelatedID]
           ,[RolRelatedID]
           ,[RelationType]
           ,[DateFrom]
           ,[DateTo])
     VALUES
           (@EntityID
           ,@RolID
           ,@EntityRelatedID
           ,@RolRelatedID
           ,@RelationType
           ,@DateFrom
           ,@DateTo);

SELECT CAST(@@IDENTITY AS INT);";
            }

            // A RolID or RolRelatedID that is null, 0 or negative is stored as NULL, so RolID 0
            // saves as NULL and RolID 5 saves as 5. A missing DateFrom or DateTo is stored as
            // NULL, which the active-relation filters read as an open end.
            var parameters = new
            {
                IdRelation = relacion.IdRelation,
                EntityID = relacion.EntityID,
                RolID = relacion.RolID.HasValue && relacion.RolID.Value > 0 ? (object)relacion.RolID.Value : DBNull.Value,
                EntityRelatedID = relacion.EntityRelatedID,
                RolRelatedID = relacion.RolRelatedID.HasValue && relacion.RolRelatedID.Value > 0 ? (object)relacion.RolRelatedID.Value : DBNull.Value,
                RelationType = relacion.RelationType,
                DateFrom = relacion.DateFrom.HasValue ? (object)relacion.DateFrom.Value : DBNull.Value,
                DateTo = relacion.DateTo.HasValue ? (object)relacion.DateTo.Value : DBNull.Value,
            };

            // Both statements end with a single-row SELECT, which satisfies QuerySingleAsync.
            return await DapperIO.QuerySingleAsync<int>(_connection, sql, parameters, _transaction);
        }

        public async Task BorrarRelacionPrestadorAuditorAsync(int idRelation)
        {
            var sql = @"
DELETE FROM EntityRelation
WHERE idRelation = @IdRelation";

            // This calls Dapper's ExecuteAsync directly, and deleting an id that does not exist
            // changes nothing and raises no error.
            await _connection.ExecuteAsync(sql, new { IdRelation = idRelation }, _transaction);
        }

        /// <summary>
        /// Returns a fixed list built in SQL rather than read from a table. Its '-1' code is the
        /// value ObtenerEgresosClinicasPropiasAsync treats as "no clinic filter".
        /// </summary>
        public async Task<List<ClinicaSGH>> ObtenerClinicasSGHAsync()
        {
            var sql = @"
SELECT '-1' AS SGH,' Todas las Clinicas ' AS Prestador
UNION 
SELECT 'BZT' AS SGH,'Centro Médico Norte' Prestador
UNION 
SELECT 'CDS' AS SGH,'Instituto Aurora' Prestador
UNION 
SELECT 'SSI' AS SGH,'Hospital Ribera' Prestador";

            var rows = await DapperIO.QueryAsync<ClinicaSGH>(_connection, sql, null, _transaction);
            return rows.ToList();
        }

        /// <summary>
        /// Lists messages in dwmessage whose type starts with 'AT', except 'AT_O2K', created on or
        /// after dateFrom and, unless sgh is '-1', whose type ends in sgh. Values are read from the
        /// message XML and the patient's Person row. Each message is LEFT JOINed to 'AT_O2K'
        /// messages whose IdTransaccion equals its id; several of those repeat the row, and none
        /// yields 'Sin Procesar'. ORDER BY 9 refers to DateTo, a varchar, so the sort is textual.
        /// </summary>
        public async Task<List<EgresoClinicaPropia>> ObtenerEgresosClinicasPropiasAsync(string sgh, DateTime dateFrom)
        {
            var sql = @"
DECLARE @IdFenrolor AS varchar(20)
SET @IdFenrolor='3510,6500'

SELECT id=dw.IdMessage 
    ,'SGH' AS sist_origen
    ,prestador=dw.MessageXML.value('(/message/SGH/prestador/text())[1]','varchar(200)') COLLATE database_default
    ,sgh=right(dw.messagetype,3) 
    ,Profesional=dw.MessageXML.value('(/message/SGH/profesional/text())[1]','varchar(200)') COLLATE database_default
    ,id_internac=dw.IDTransaccion
    ,[Status]=dw.MessageXML.value('(/message/messageStatus/text())[1]','varchar(20)') COLLATE database_default
    ,DateFrom=dw.MessageXML.value('(/message/messageParameters/FechaIngreso/text())[1]','varchar(20)') COLLATE database_default
    ,DateTo=dw.MessageXML.value('(/message/messageParameters/FechaEgreso/text())[1]','varchar(20)') COLLATE database_default
    ,Patient= rtrim(p.surnames + ' '+isnull(p.names,''))
    ,SEX = p.Sex
    ,DOB = p.DOB
    ,nro_doc=dw.MessageXML.value('(/message/SGH/nro_doc/text())[1]','varchar(15)') COLLATE database_default
    ,nro_afiliado=dw.MessageXML.value('(/message/SGH/afiliado/text())[1]','varchar(20)') COLLATE database_default
    ,diag_nombre=dw.MessageXML.value('(/message/SGH/diagnostico/text())[1]','varchar(500)') COLLATE database_default
    ,diag_codigo=dw.MessageXML.value('(/message/SGH/diag_codigo/text())[1]','varchar(15)') COLLATE database_default
    ,IngresoDesc=dw.MessageXML.value('(/message/SGH/motingreso/text())[1]','varchar(500)') COLLATE database_default
    ,EgresoDesc=dw.MessageXML.value('(/message/SGH/motegreso/text())[1]','varchar(500)') COLLATE database_default
    ,nro_orden=dw.MessageXML.value('(/message/SGH/numero_orden/text())[1]','varchar(50)') COLLATE database_default
    ,PatientID = dw.Entityid  
    ,PatientERID=dw.MessageXML.value('(/message/messageParameters/PatientERID/text())[1]','int') 
    ,fecha_ingreso=dw.MessageXML.value('(/message/messageParameters/DateFrom/text())[1]','varchar(20)') COLLATE database_default
    ,fecha_egreso=dw.MessageXML.value('(/message/messageParameters/DateTo/text())[1]','varchar(20)') COLLATE database_default
    ,IdOrden = dwo2k.messageXML.value('(/message/SGH/idOrden/text())[1]','varchar(10)') COLLATE database_default
    ,idMessageO2K = dwo2k.idmessage
    ,Statuso2k=isnull(dwo2k.messageStatus,'Sin Procesar')
    ,DateProcess = dw.createMessage
FROM dwmessage dw
INNER JOIN person p ON p.entityid=dw.entityid
LEFT JOIN dwmessage dwO2K ON dwo2k.idtransaccion = dw.idmessage 
    AND dwo2k.MessageType='AT_O2K'
WHERE dw.messageType LIKE 'AT%'
    AND dw.messagetype <>'AT_O2K'
    AND (@SGH='-1' OR @SGH=right(dw.messageType,3))
    AND dw.CreateMessage >= @DateFrom 
ORDER BY 9 DESC";

            var rows = await DapperIO.QueryAsync<EgresoClinicaPropia>(
                _connection,
                sql,
                new
                {
                    SGH = sgh,
                    DateFrom = dateFrom
                },
                _transaction);

            return rows.ToList();
        }

        /// <summary>
        /// Returns the act only when the given entity takes part in it with participation type 10
        /// through any of its roles, otherwise null. TOP 1 keeps a single row when the joins match
        /// several participations.
        /// </summary>
        public async Task<Act> ObtenerActPacienteAsync(string actId, string entityId)
        {
            var sql = @"
SELECT TOP 1
       act.[ActID]
      ,act.[ActConsolidatedXML]
      ,act.[ActDateFrom]
      ,act.[ActDateTo]
      ,act.[ActMood]
      ,act.[ActTypeID]
      ,act.[XSDPath]
      ,act.[ExternalAct]
      ,act.[CreationDT]
      ,act.[LastUpdateDT]
      ,act.[TXTData]
      ,act.[XMLData]
FROM Act act
INNER JOIN Participation p ON p.ActID = act.ActID
INNER JOIN EntityRole er ON er.EntRoleID = p.EntRoleID
WHERE p.ParticipationType = 10
  AND act.ActID = @ActId
  AND er.EntityID = @EntityId";

            return await _connection.QueryFirstOrDefaultAsync<Act>(
                sql,
                new { ActId = actId, EntityId = entityId },
                _transaction);
        }

        /// <summary>
        /// Codes and descriptions are aliased to match MotivoInternacionTerreno's property names.
        /// </summary>
        public async Task<List<MotivoInternacionTerreno>> ObtenerMotivosInternacionAsync()
        {
            var sql = @"SELECT Clave AS Codigo, Descrip AS Descripcion FROM ICD10 ORDER BY Descrip";

            var rows = await DapperIO.QueryAsync<MotivoInternacionTerreno>(_connection, sql, null, _transaction);
            return rows.ToList();
        }

        /// <summary>
        /// Finds attachment acts of the given type for the entity whose XMLData ActId element
        /// equals actId. From each it reads the file name, the DBID used as Id, and the content
        /// type. Several attachments for the same act return several items.
        /// </summary>
        public async Task<List<MultimediaAuditoriaTerreno>> ObtenerMultimediaAsync(string entityId, string actId, int actTypeIdAdjunto)
        {
            var sql = @"
SELECT
       act.XMLData.value('(//ACT/FileName)[1]', 'nvarchar(255)') AS NombreArchivo,
       act.XMLData.value('(//ACT/DBID)[1]', 'nvarchar(100)') AS Id,
       act.XMLData.value('(//ACT/ContentType)[1]', 'nvarchar(200)') AS Mime
FROM Act act
INNER JOIN Participation p ON p.ActID = act.ActID
INNER JOIN EntityRole er ON er.EntRoleID = p.EntRoleID
WHERE p.ParticipationType = 10
  AND er.EntityID = @EntityId
  AND act.ActTypeID = @ActTypeIdAdjunto
  AND act.XMLData.value('(//ACT/ActId)[1]', 'nvarchar(100)') = @ActId";

            var rows = await DapperIO.QueryAsync<MultimediaAuditoriaTerreno>(
                _connection,
                sql,
                new
                {
                    EntityId = entityId,
                    ActId = actId,
                    ActTypeIdAdjunto = actTypeIdAdjunto
                },
                _transaction);

            return rows.ToList();
        }

        /// <summary>
        /// Picks the patient's EntRoleID, preferring RoleID 10, then 11, then 1403. When the entity
        /// has none of these roles, QueryFirstOrDefaultAsync&lt;int&gt; returns 0.
        /// </summary>
        public async Task<int> ObtenerEntRoleIdPacienteAsync(string entityId)
        {
            var sql = @"
SELECT TOP 1 EntRoleID
FROM EntityRole
WHERE EntityID = @EntityId
  AND RoleID IN (10, 11, 1403)
ORDER BY CASE RoleID WHEN 10 THEN 1 WHEN 11 THEN 2 WHEN 1403 THEN 3 ELSE 4 END";

            return await _connection.QueryFirstOrDefaultAsync<int>(
                sql,
                new { EntityId = entityId },
                _transaction);
        }

        /// <summary>
        /// Returns the EntRoleID of the user's role 998, or 0 when there is none. Without ORDER BY,
        /// a user with several such rows gets one of them with no defined choice.
        /// </summary>
        public async Task<int> ObtenerEntRoleIdUsuarioAsync(string username)
        {
            var sql = @"
SELECT TOP 1 er.EntRoleID
FROM USUARIOS u
INNER JOIN EntityRole er ON er.EntityID = u.EntityID
WHERE u.ID_Usuario = @Username
  AND er.RoleID = 998";

            return await _connection.QueryFirstOrDefaultAsync<int>(
                sql,
                new { Username = username },
                _transaction);
        }
    }
}
