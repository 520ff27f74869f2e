/*
 * Reads service data and the plans linked to patients, and keeps a service usage ranking, with
 * Dapper queries run on the connection and transaction held by the IO base class. Each method
 * builds its SQL as a string, adding some parts only when an argument is given, and maps the rows
 * onto DTOs. The three plan queries return PlanPacienteRawDTO rows, and their PlanEntRoleId is the
 * same kind of id that GetServiciosPorPlanes takes to load the services of those plans. GetRanked
 * reads the RankingServicios table that UpdateRanking adds counts to.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using Zenmevo.Webfeel.Models.DTO;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.IO
{
    public class ServicesIO : IO
    {
        public ServicesIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// With an empty or null sistemaExternoID every service is returned with no ExternalID
        /// column; otherwise only services related to that entity through a role 996 relation are
        /// returned, each with its ExternalID.
        /// </summary>
        public async Task<IEnumerable<ServiceDTO>> GetAll(string sistemaExternoID)
        {
            var sql = @"
SELECT s.EntityID, s.Code, s.Description";
            if (!string.IsNullOrEmpty(sistemaExternoID))
            {
                sql += @"
, dbo.valores('ExternalID', er.XMLData) ExternalID";
            }

            sql += @"
FROM services s";
            if (!string.IsNullOrEmpty(sistemaExternoID))
            {
                sql += @"
inner join EntityRelation er on s.entityid = er.entityrelatedid
WHERE er.RolRelatedID IS NULL AND er.RolID = 996 and er.entityID = @sistemaExternoID";
            }

            return await DapperIO.QueryAsync<ServiceDTO>(_connection, sql, new { sistemaExternoID = sistemaExternoID }, _transaction).ConfigureAwait(false);
        }

        public async Task<IEnumerable<ServiceConEspecialidadDTO>> GetAllConEspecialidad()
        {
            // The LEFT JOIN keeps services with no matching role 997 or 991 row, giving a null
            // ApareceEnOdontograma, and the match is on the especialidad_tipo_id value read from
            // the service XML.
            var sql = @"
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SELECT Services.Code, Services.EntityID, Services.Description, Services.XMLData,
    dbo.valores('especialidad_tipo_id', Services.XMLData) as EspecialidadTipoId,
    Especialidad.aparece_en_odontograma as ApareceEnOdontograma
FROM Services WITH (NOLOCK)
LEFT JOIN (
    SELECT a.EntRoleID,
        dbo.valores('aparece_en_odontograma', a.ConsolidatedXML) as aparece_en_odontograma
    FROM EntityRole a WITH (NOLOCK)
    WHERE a.RoleID IN (997, 991)
) Especialidad ON Especialidad.EntRoleID = dbo.valores('especialidad_tipo_id', Services.XMLData)";

            return await DapperIO.QueryAsync<ServiceConEspecialidadDTO>(_connection, sql, null, _transaction).ConfigureAwait(false);
        }

        public async Task<IEnumerable<PlanPacienteRawDTO>> GetPlanesRawPaciente(int patientErid)
        {
            // Yields one row per relation pointing at each role 34 plan of the patient, so a plan
            // with several relations appears several times, and cobertura columns are null where
            // the related role is not 30.
            var sql = @"
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SELECT
    erPlan.entroleid AS PlanEntRoleId,
    CAST(erPlan.entityid AS varchar(50)) AS PlanEntityId,
    erPlan.consolidatedxml AS PlanConsolidatedXml,
    erCobertura.entroleid AS CoberturaEntRoleId,
    erCobertura.consolidatedxml AS CoberturaConsolidatedXml
FROM entityrolrelation err
INNER JOIN entityrole erPlan ON err.entityrolid = erPlan.entroleid AND erPlan.roleid = 34
LEFT JOIN entityrolrelation err2 ON err2.entityrolidrelated = erPlan.entroleid
LEFT JOIN entityrole erCobertura ON err2.entityrolid = erCobertura.entroleid AND erCobertura.roleid = 30
WHERE err.entityrolidrelated = @patientErid";

            return await DapperIO.QueryAsync<PlanPacienteRawDTO>(_connection, sql, new { patientErid = patientErid }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Recupera los planes de cobertura de múltiples pacientes en una sola consulta.
        /// Evita el patrón N+1 cuando se consultan agendas o listas de pacientes.
        /// </summary>
        /// <param name="patientErids">Colección de IDs de entidad-rol de pacientes</param>
        /// <returns>Planes de cobertura con el ID del paciente al que pertenecen</returns>
        public async Task<IEnumerable<PlanPacienteRawDTO>> GetPlanesRawPacientesBatch(IEnumerable<int> patientErids)
        {
            // A null or empty input returns an empty result without querying, and repeated ids are
            // removed first.
            var erIdList = patientErids?.Distinct().ToList() ?? new List<int>();
            if (erIdList.Count == 0) return Enumerable.Empty<PlanPacienteRawDTO>();

            // Construir lista separada por comas para evitar limitaciones de parámetros
            var erIdsJoined = string.Join(",", erIdList);

            // Same joins as GetPlanesRawPaciente, plus PatientErid so the caller can group rows by
            // patient.
            var sql = $@"
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SELECT
    err.entityrolidrelated AS PatientErid,
    erPlan.entroleid AS PlanEntRoleId,
    CAST(erPlan.entityid AS varchar(50)) AS PlanEntityId,
    erPlan.consolidatedxml AS PlanConsolidatedXml,
    erCobertura.entroleid AS CoberturaEntRoleId,
    erCobertura.consolidatedxml AS CoberturaConsolidatedXml
FROM entityrolrelation err
INNER JOIN entityrole erPlan ON err.entityrolid = erPlan.entroleid AND erPlan.roleid = 34
LEFT JOIN entityrolrelation err2 ON err2.entityrolidrelated = erPlan.entroleid
LEFT JOIN entityrole erCobertura ON err2.entityrolid = erCobertura.entroleid AND erCobertura.roleid = 30
WHERE err.entityrolidrelated IN ({erIdsJoined})";

            return await DapperIO.QueryAsync<PlanPacienteRawDTO>(_connection, sql, null, _transaction).ConfigureAwait(false);
        }

        public async Task<IEnumerable<PlanPacienteRawDTO>> GetAllPlanesRaw()
        {
            // Lists every role 34 plan whatever its patient, with one row per relation pointing at
            // the plan.
            var sql = @"
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SELECT
    erPlan.entroleid AS PlanEntRoleId,
    CAST(erPlan.entityid AS varchar(50)) AS PlanEntityId,
    erPlan.consolidatedxml AS PlanConsolidatedXml,
    erCobertura.entroleid AS CoberturaEntRoleId,
    erCobertura.consolidatedxml AS CoberturaConsolidatedXml
FROM entityrole erPlan
LEFT JOIN entityrolrelation err ON err.entityrolidrelated = erPlan.entroleid
LEFT JOIN entityrole erCobertura ON err.entityrolid = erCobertura.entroleid AND erCobertura.roleid = 30
WHERE erPlan.roleid = 34";

            return await DapperIO.QueryAsync<PlanPacienteRawDTO>(_connection, sql, null, _transaction).ConfigureAwait(false);
        }

        public async Task<IEnumerable<ServicioPlanRawDTO>> GetServiciosPorPlanes(
            IEnumerable<int> planEntRoleIds,
            IEnumerable<string> codigosFilter = null)
        {
            // Calling Distinct on a null planEntRoleIds throws ArgumentNullException; an empty
            // list returns without querying.
            var idList = planEntRoleIds.Distinct().ToList();
            if (!idList.Any()) return Enumerable.Empty<ServicioPlanRawDTO>();

            var idsJoined = string.Join(",", idList);

            // Blank codes are dropped, and a null filter or one with only blank codes adds no code
            // condition.
            var codesList = codigosFilter?.Where(c => !string.IsNullOrWhiteSpace(c)).Distinct().ToList();
            // For a null codesList the comparison is false, so the clause stays empty; Dapper
            // expands IN @Codes into one parameter per code.
            var codesClause = codesList?.Count > 0 ? "AND Services.Code IN @Codes" : string.Empty;

            // Walks from the plan role through a role 34 to 38 link to role 38 relations and then
            // to Services, and the collate clause lets the relation column be compared with
            // Services.EntityID.
            var sql = $@"
SET TRANSACTION ISOLATION LEVEL READ UNCOMMITTED;
SELECT
    Services.Code,
    Services.EntityID AS ServiceEntityID,
    Services.XMLData AS ServiceXMLData,
    erSvc.XMLData AS RelationXMLData,
    erSvc.idRelation AS IdRelation,
    erLink.xmldata AS PlanListaXmlData,
    erPlan.entroleid AS PlanEntRoleId
FROM entityrole erPlan
INNER JOIN entityrelation erLink ON erLink.entityid = erPlan.entityid
    AND erLink.rolid = 34 AND erLink.rolrelatedid = 38
INNER JOIN EntityRelation erSvc ON erSvc.entityid = erLink.entityrelatedid
    AND erSvc.RolID = 38
INNER JOIN Services ON erSvc.EntityRelatedID collate database_default = Services.EntityID
WHERE erPlan.entroleid IN ({idsJoined}) AND erPlan.roleid = 34
  {codesClause}";

            return await DapperIO.QueryAsync<ServicioPlanRawDTO>(_connection, sql, new { Codes = codesList }, _transaction).ConfigureAwait(false);
        }

        public async Task<List<ServicioRankingDTO>> GetRanked(string desc, int cant, int meses)
        {
            // Uses local time, so with meses = 6 only rows updated in the last six months are
            // kept.
            var fechaCorte = DateTime.Now.AddMonths(-meses);

            // The two LIKE forms match desc at the start of the description or after a space, so
            // "rx" matches "Rx torax" and "Placa rx"; ties in count are ordered by description.
            var sql = @"
SELECT TOP (@Cant)
    IdServicio,
    Descripcion,
    CantidadTotal as Cantidad
FROM RankingServicios
WHERE Activo = 1 
    AND LastUpdateDT >= @FechaCorte
    AND (
            @Desc IS NULL 
            OR Descripcion LIKE @Desc + '%'
            OR Descripcion LIKE '% ' + @Desc + '%'
        )
ORDER BY 
    CantidadTotal DESC,
    Descripcion ASC;";

            var parametros = new
            {
                Cant = cant,
                FechaCorte = fechaCorte,
                Desc = string.IsNullOrEmpty(desc) ? null : desc
            };

            return (await DapperIO.QueryAsync<ServicioRankingDTO>(_connection, sql, parametros, _transaction)).ToList();
        }

        public async Task<bool> UpdateRanking(List<ServicioRankingDTO> servicios, CancellationToken cancellationToken)
        {
            // Returns false and does not touch the database when there is nothing to merge.
            if (servicios == null || servicios.Count == 0)
            {
                return false;
            }
            // An existing active row gets the count added and its date refreshed, an existing
            // inactive row is left as it is, and a new id is inserted as active with the given
            // count.
            var sql = @"
MERGE INTO RankingServicios AS Target
    USING (VALUES (@IdServicio, @Descripcion, @Cantidad)) AS Source(IdServicio, Descripcion, Cantidad)
    ON Target.IdServicio = Source.IdServicio
        
    WHEN MATCHED AND Target.Activo = 1 THEN
        UPDATE SET 
            CantidadTotal = Target.CantidadTotal + Source.Cantidad,
            LastUpdateDT = GETDATE()
                
    WHEN NOT MATCHED BY TARGET THEN
        INSERT (IdServicio, Descripcion, CantidadTotal, CreationDT, LastUpdateDT, Activo)
        VALUES (Source.IdServicio, Source.Descripcion, Source.Cantidad, GETDATE(), GETDATE(), 1);";
            // Because the parameter is a list, Dapper runs the statement once per item; errors
            // propagate, so true means every item was executed.
            await _connection.ExecuteAsync(new CommandDefinition(sql, servicios, _transaction, cancellationToken: cancellationToken));
            return true;
        }
    }

    // DTOs raw para recuperación eficiente sin N+1
    public class PlanPacienteRawDTO
    {
        /// <summary>
        /// Only GetPlanesRawPacientesBatch selects this column, so rows from the other plan queries
        /// keep 0.
        /// </summary>
        public int PatientErid { get; set; }
        public int PlanEntRoleId { get; set; }
        public string PlanEntityId { get; set; }
        public string PlanConsolidatedXml { get; set; }
        public int CoberturaEntRoleId { get; set; }
        public string CoberturaConsolidatedXml { get; set; }
    }

    public class ServicioPlanRawDTO
    {
        public string Code { get; set; }
        public string ServiceEntityID { get; set; }
        public string ServiceXMLData { get; set; }
        public string RelationXMLData { get; set; }
        public int IdRelation { get; set; }
        public string PlanListaXmlData { get; set; }
        public int PlanEntRoleId { get; set; }
    }
}
