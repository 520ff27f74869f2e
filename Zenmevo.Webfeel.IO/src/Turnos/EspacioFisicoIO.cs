/*
 * Reads physical-space data (sedes, recepciones, puestos and rows of Espacios_fisicos) with SQL
 * run through DapperIO on the connection and optional transaction held by the IO base class.
 * GetSedesRecepcionesPuestos assembles its SQL in two strings, joins and a where clause, so that
 * optional filters can add joins before the where clause is attached. Its flat rows are mapped to
 * EspacioFisico by SedesRecepcionesPuestosDTO.ToEspacioFisico. The other methods map query columns
 * onto EspacioFisico by their aliases. Lookups go by sede/recepcion/sector ids, by consultorio id
 * or by the Espacios_fisicos key.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Zenmevo.Webfeel.DTOs;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.Webfeel.IO.Turnos
{
	public class EspacioFisicoIO : IO
	{
        public EspacioFisicoIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        /// <summary>
        /// Returns one row per sede–recepcion–puesto chain. Each id filter is added only when it
        /// has a value. A day or time filter adds a match against the recepcion's XML schedule. The
        /// entity rows and their relations must be current as of GETDATE().
        /// </summary>
        public IEnumerable<EspacioFisico> GetSedesRecepcionesPuestos(int? idSede = null, int? idRecepcion = null, int? idSector = null, string diaConsulta = null, string horarioConsulta = null)
        {
            // Join chain: a role 994 row (sede), its related role 993 row (recepcion), then that
            // row's 'recepcion-puesto' relation to another role 993 row (puesto).
            var query =
                @"

select 
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
,r.EntRoleID	RecepId
,r.EntityID		RecepEntityId
,dbo.valores('DESCRIPCION', r.ConsolidatedXML)		RecepDescrip
,dbo.valores('TIPO', r.ConsolidatedXML)				RecepTipo
,dbo.valores('UBICACION', r.ConsolidatedXML)		RecepUbicacion
,p.EntRoleID	PuestoId
,p.EntityID		PuestoEntityId
,dbo.valores('DESCRIPCION', p.ConsolidatedXML)		PuestoDescrip
,dbo.valores('TIPO', p.ConsolidatedXML)				PuestoTipo
,dbo.valores('UBICACION', p.ConsolidatedXML)		PuestoUbicacion
--,* 
from 
entityrole s
inner join entityrelation rel_sr 
on s.RoleID=994 and s.EntityID=rel_sr.EntityID
inner join entityrole r
on rel_sr.EntityRelatedID = r.EntityID and r.RoleID = 993
inner join entityrelation rel_rp
on r.entityid = rel_rp.entityid and rel_rp.relationtype='recepcion-puesto' and rel_rp.RolID=993 and rel_rp.RolRelatedID=993
inner join entityrole p
on rel_rp.entityrelatedid = p.entityid and p.roleid=993";
            // Kept apart from the query so that joins added below still land before the WHERE
            // keyword, which is joined on only at the end.
            var condicionFiltrado =
                @"
where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP' and dbo.valores('TIPO', p.ConsolidatedXML) = 'PUESTO' AND (rel_rp.DateTo IS NULL OR rel_rp.DateTo > GETDATE())
and (s.datefrom is null or s.datefrom <= getdate())
and (s.dateto is null or s.dateto >= getdate())
and (r.datefrom is null or r.datefrom <= getdate())
and (r.dateto is null or r.dateto >= getdate())
and (p.datefrom is null or p.datefrom <= getdate())
and (p.dateto is null or p.dateto >= getdate())";

            if (idSede.HasValue)
            {
                // Ids are ints, so the value is written into the SQL text. For example, idSede 5
                // appends " AND s.EntRoleID = 5".
                condicionFiltrado += " AND s.EntRoleID = " + idSede;
            }
            if (idRecepcion.HasValue)
            {
                condicionFiltrado += " AND r.EntRoleID = " + idRecepcion;
            }
            
            if (idSector.HasValue)
            {
                // -1 selects recepciones that no 'sector-recepcion' relation points to, so no join
                // is needed.
                if (idSector == -1)
                {
                    condicionFiltrado += @" AND NOT EXISTS (
						SELECT 1 FROM entityrelation rel_sec_r
						WHERE rel_sec_r.EntityRelatedID = r.EntityID
						AND rel_sec_r.RelationType = 'sector-recepcion'
						AND rel_sec_r.RolID = 993
						AND rel_sec_r.RolRelatedID = 993
					)";
                }
                else
                {
                    // Any other sector id needs a join, so it goes into the query and not the
                    // where clause. That row is then kept only if that sector is still current.
                    query += @" inner join entityrelation rel_sec_r on r.entityid = rel_sec_r.entityrelatedid and rel_sec_r.relationtype = 'sector-recepcion'
						inner join entityrole sector on rel_sec_r.entityid = sector.entityid and sector.roleid = 993";
                    condicionFiltrado += " and (sector.dateto is null or sector.dateto >= getDate()) and sector.entroleid = " + idSector;
                }
            }


            // Either filter alone expands the recepcion's XML schedule. A recepcion with several
            // Day or ActiveHours nodes yields several candidate rows.
            if (!string.IsNullOrEmpty(diaConsulta) || !string.IsNullOrEmpty(horarioConsulta))
			{
                // OUTER APPLY keeps recepciones with no Schedule nodes, giving NULL blocks that
                // the first case below lets through.
                query += @"OUTER APPLY(SELECT CAST(r.ConsolidatedXML AS XML) AS ConvertedXml) AS XmlData(ConvertedXml)
OUTER APPLY XmlData.ConvertedXml.nodes('/EspacioFisico/Schedule/ActiveDays') AS ActiveDaysCollection(ActiveDayBlock)
OUTER APPLY ActiveDaysCollection.ActiveDayBlock.nodes('Day') AS DayCollection(DayNode)
OUTER APPLY ActiveDaysCollection.ActiveDayBlock.nodes('ActiveHours') AS ActiveHoursCollection(ActiveHoursNode)
";

                // Opens two parentheses that are closed after the optional day and time
                // conditions. The "1 = 1" lets each of those start with AND.
                condicionFiltrado += @"
                  AND (
                      -- Caso 1: el registro no tiene /EspacioFisico/Schedule/ (ActiveDayBlock is NULL from OUTER APPLY)
                      ActiveDayBlock IS NULL
                      OR
                      -- Caso 2: El regsitro SÍ tiene /EspacioFisico/Schedule/ y debe incluir los siguientes criterios
                      ( 1= 1 
                  ";

                if (!string.IsNullOrEmpty(diaConsulta))
                {
                    // A Day node of 'ALL' matches whatever day is asked for.
                    condicionFiltrado += " AND ( DayNode.value('.', 'VARCHAR(10)') = 'ALL' OR @diaConsulta =  DayNode.value('.', 'VARCHAR(10)') ) ";
			    }

                if (!string.IsNullOrEmpty(horarioConsulta))
                {
                    // Compared as strings, so '09:30' falls between '08:00' and '12:00' only when
                    // all values use the same zero-padded form.
                    condicionFiltrado += " AND ( @horarioConsulta between ActiveHoursNode.value('Start[1]', 'VARCHAR(5)') and ActiveHoursNode.value('End[1]', 'VARCHAR(5)') ) ";
                }

                // Closes the inner group and the outer AND group opened above.
                condicionFiltrado += @") )";
            }


            // Must come after every join has been added to the query.
            query += condicionFiltrado;

            // Both parameters are always sent. The SQL only refers to them when the matching
            // filter was added.
            return SedesRecepcionesPuestosDTO.ToEspacioFisico(DapperIO.Query<SedesRecepcionesPuestosDTO>(_connection, query, new {diaConsulta, horarioConsulta}, _transaction));
        }

        /// <summary>
        /// Finds recepciones tied to the given consultorio id through a relation whose RolRelatedID
        /// is null and which is still current. When useCollate is true, COLLATE
        /// Latin1_General_CI_AI is added to the three join comparisons.
        /// </summary>
        public IEnumerable<EspacioFisico> GetRecepcionByConsultorio(string idConsultorio, bool useCollate = false)
        {
            var query = $@"
select 
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
,r.EntRoleID	ID
--,r.EntityID		RecepEntityId
,dbo.valores('DESCRIPCION', r.ConsolidatedXML)		Descripcion
,dbo.valores('TIPO', r.ConsolidatedXML)				Tipo
,dbo.valores('UBICACION', r.ConsolidatedXML)		Ubicacion

from 
entityrole s
inner join entityrelation rel_sr 
on s.RoleID=994 and s.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI" : "")} = rel_sr.EntityID 
inner join entityrole r
on rel_sr.EntityRelatedID = r.EntityID {(useCollate ? "COLLATE Latin1_General_CI_AI" : "")} and r.RoleID = 993
inner join EntityRelation rel_re
on r.EntityID = rel_re.entityid {(useCollate ? "COLLATE Latin1_General_CI_AI" : "")} and rel_re.rolid = 993 and rel_re.RolRelatedID is null
left join ESPACIOS_FISICOS c
on rel_re.EntityRelatedID = c.ID_ESPACIO_FISICO_NUM

where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP'
and (rel_re.DateTo IS NULL OR rel_re.DateTo > GETDATE())
and rel_re.EntityRelatedID = @idConsultorio";

            return DapperIO.Query<EspacioFisico>(_connection, query, new {idConsultorio}, _transaction);
        }

        /// <summary>
        /// Same joins as GetRecepcionByConsultorio, with no date checks, filtered by the
        /// recepcion's EntRoleID. TOP(1) with SingleOrDefault yields null when nothing matches.
        /// </summary>
        public EspacioFisico GetRecepcionById(int idRecepcion)
        {
            var query = $@"
SELECT TOP(1)
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
,r.EntRoleID	ID
--,r.EntityID		RecepEntityId
,dbo.valores('DESCRIPCION', r.ConsolidatedXML)		Descripcion
,dbo.valores('TIPO', r.ConsolidatedXML)				Tipo
,dbo.valores('UBICACION', r.ConsolidatedXML)		Ubicacion

FROM 
entityrole s
inner join entityrelation rel_sr 
on s.RoleID=994 and s.EntityID=rel_sr.EntityID
inner join entityrole r
on rel_sr.EntityRelatedID = r.EntityID and r.RoleID = 993
inner join EntityRelation rel_re
on r.EntityID = rel_re.entityid and rel_re.rolid = 993 and rel_re.RolRelatedID is null
left join ESPACIOS_FISICOS c
on rel_re.EntityRelatedID = c.ID_ESPACIO_FISICO_NUM

where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP'
and r.EntRoleID = @idRecepcion";

            return DapperIO.Query<EspacioFisico>(_connection, query, new {idRecepcion = idRecepcion.ToString()}, _transaction).SingleOrDefault();
        }

        /// <summary>
        /// Reads one Espacios_fisicos row by its numeric key. The parameter name matches the column
        /// name.
        /// </summary>
        public EspacioFisico Get(int id)
        {
            const string sql = @"
SELECT 
	ID_ESPACIO_FISICO_NUM,
	Descripcion,
	ID_TIPO_ESPACIO_FISICO_NUM,
	ID_ESP_F_PADRE_NUM,
	ID_ESTADO_REGISTRO,
	Codigo
FROM 
	Espacios_fisicos
WHERE
	ID_ESPACIO_FISICO_NUM = @ID_ESPACIO_FISICO_NUM";

            return DapperIO.QuerySingle<EspacioFisico>(_connection, sql, new {ID_ESPACIO_FISICO_NUM = id},
                _transaction);
        }
    }
}
