/*
 * Builds a sede → sector → reception → puesto tree from EntityRole and EntityRelation rows, and
 * fetches single sectors by EntityID. GetSectoresBySedeID joins three SELECTs with UNION ALL into
 * flat SedeRecepPuestoConsulDTO rows. ToModelWithSectors regroups those rows into nested
 * EspacioFisicoRecepPuesto objects linked through Hijos. Descriptive fields come from dbo.valores,
 * called with a key name on each row's ConsolidatedXML. The optional COLLATE clause is added the
 * same way in every query.
 */
using Dapper;
using Zenmevo.Webfeel.IO.DTOs;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Zenmevo.Webfeel.IO
{
    /// <summary>
    /// EspacioFisicoRecepPuesto is used at every level of the tree, from sede down to puesto, and
    /// also for the single-sector lookup.
    /// </summary>
    public class SectorIO : EntityRoleIO<EspacioFisicoRecepPuesto>
    {
        public SectorIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        { }

        public IEnumerable<EspacioFisicoRecepPuesto> GetSectoresBySedeID(int sedeID, bool useCollate = false)
        {
            // This part covers sectors that have receptions. The sede row has RoleID 994, and it
            // leads to the sector via 'sede-sector', to the reception via 'sector-recepcion', and
            // to the puesto via 'recepcion-puesto'. The other rows have RoleID 993 and are told
            // apart by TIPO. Inner joins drop receptions with no puesto, so a sector linked only
            // to such receptions appears in neither this part nor the next. When useCollate is
            // true, COLLATE Modern_Spanish_CI_AS goes on one side of each EntityID comparison so
            // that columns with different collations can be compared.
            string queryRecepcionesConSectores =
$@"
select
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
,sec.EntRoleID	SectorId
,sec.EntityID	SectorEntityId
,sec.dateFrom   DateFromSector
,sec.dateTo     DateToSector
,dbo.valores('DESCRIPCION', sec.ConsolidatedXML)	SectorDescrip
,dbo.valores('TIPO', sec.ConsolidatedXML)			SectorTipo
,dbo.valores('UBICACION', sec.ConsolidatedXML)		SectorUbicacion
,r.EntRoleID	RecepId
,r.EntityID		RecepEntityId
,r.dateFrom     DateFromRecep
,r.dateTo       DateToRecep
,dbo.valores('DESCRIPCION', r.ConsolidatedXML)		RecepDescrip
,dbo.valores('TIPO', r.ConsolidatedXML)				RecepTipo
,dbo.valores('UBICACION', r.ConsolidatedXML)		RecepUbicacion
,p.EntRoleID	PuestoId
,p.EntityID		PuestoEntityId
,p.dateFrom     DateFromPuesto
,p.dateTo       DateToPuesto
,dbo.valores('DESCRIPCION', p.ConsolidatedXML)		PuestoDescrip
,dbo.valores('TIPO', p.ConsolidatedXML)				PuestoTipo
,dbo.valores('UBICACION', p.ConsolidatedXML)		PuestoUbicacion
,rel_secr.idRelation	SectorRecepcionRelationID
from
entityrole s
inner join entityrelation rel_ss
on s.RoleID=994 and s.EntityID=rel_ss.EntityID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} and rel_ss.RelationType='sede-sector'
inner join entityrole sec
on rel_ss.EntityRelatedID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = sec.EntityID and sec.RoleID = 993
inner join entityrelation rel_secr
on sec.EntityID=rel_secr.EntityID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} and rel_secr.RelationType='sector-recepcion' and rel_secr.RolID=993 and rel_secr.RolRelatedID=993
inner join entityrole r
on rel_secr.EntityRelatedID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = r.EntityID and r.RoleID = 993
inner join entityrelation rel_rp
on r.entityid = rel_rp.entityid  { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} and rel_rp.relationtype='recepcion-puesto' and rel_rp.RolID=993 and rel_rp.RolRelatedID=993
inner join entityrole p
on rel_rp.entityrelatedid  { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = p.entityid and p.roleid=993
where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP' and dbo.valores('TIPO', p.ConsolidatedXML) = 'PUESTO'
and s.EntRoleID = @sedeID";


            // This part covers sectors with no 'sector-recepcion' relation at all. NULL fills the
            // reception and puesto columns so that the column count and order match the first
            // part, as UNION ALL requires.
            string querySectoresSinRecepcion =
$@"
select
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
,sec.EntRoleID	SectorId
,sec.EntityID	SectorEntityId
,sec.dateFrom   DateFromSector
,sec.dateTo     DateToSector
,dbo.valores('DESCRIPCION', sec.ConsolidatedXML)	SectorDescrip
,dbo.valores('TIPO', sec.ConsolidatedXML)			SectorTipo
,dbo.valores('UBICACION', sec.ConsolidatedXML)		SectorUbicacion
,NULL			RecepId
,NULL			RecepEntityId
,NULL			DateFromRecep
,NULL			DateToRecep
,NULL			RecepDescrip
,NULL			RecepTipo
,NULL			RecepUbicacion
,NULL			PuestoId
,NULL			PuestoEntityId
,NULL			DateFromPuesto
,NULL			DateToPuesto
,NULL			PuestoDescrip
,NULL			PuestoTipo
,NULL			PuestoUbicacion
,NULL			SectorRecepcionRelationID
from
entityrole s
inner join entityrelation rel_ss
on s.RoleID=994 and s.EntityID=rel_ss.EntityID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} and rel_ss.RelationType='sede-sector'
inner join entityrole sec
on rel_ss.EntityRelatedID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = sec.EntityID and sec.RoleID = 993
where NOT EXISTS (
	select 1 from entityrelation rel_secr
	where rel_secr.EntityID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = sec.EntityID
	and rel_secr.RelationType='sector-recepcion'
	and rel_secr.RolID=993 and rel_secr.RolRelatedID=993
)
and s.EntRoleID = @sedeID";


            // This part covers receptions linked to the sede directly, through a relation of any
            // type, that are not the target of any 'sector-recepcion' relation. They are placed
            // under a synthetic sector with SectorId -1, description 'General' and
            // SectorRecepcionRelationID 0.
            string queryRecepcionesSinSector =
$@"
select
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
,-1		SectorId
,NULL	SectorEntityId
,NULL   DateFromSector
,NULL     DateToSector
,'General'	SectorDescrip
,'SECTOR'			SectorTipo
,NULL		SectorUbicacion
,r.EntRoleID	RecepId
,r.EntityID		RecepEntityId
,r.dateFrom     DateFromRecep
,r.dateTo       DateToRecep
,dbo.valores('DESCRIPCION', r.ConsolidatedXML)		RecepDescrip
,dbo.valores('TIPO', r.ConsolidatedXML)				RecepTipo
,dbo.valores('UBICACION', r.ConsolidatedXML)		RecepUbicacion
,p.EntRoleID	PuestoId
,p.EntityID		PuestoEntityId
,p.dateFrom     DateFromPuesto
,p.dateTo       DateToPuesto
,dbo.valores('DESCRIPCION', p.ConsolidatedXML)		PuestoDescrip
,dbo.valores('TIPO', p.ConsolidatedXML)				PuestoTipo
,dbo.valores('UBICACION', p.ConsolidatedXML)		PuestoUbicacion
,0	SectorRecepcionRelationID
from
entityrole s
inner join entityrelation rel_sr
on s.RoleID=994 and s.EntityID=rel_sr.EntityID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")}
inner join entityrole r
on rel_sr.EntityRelatedID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = r.EntityID and r.RoleID = 993
inner join entityrelation rel_rp
on r.entityid = rel_rp.entityid  { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} and rel_rp.relationtype='recepcion-puesto' and rel_rp.RolID=993 and rel_rp.RolRelatedID=993
inner join entityrole p
on rel_rp.entityrelatedid  { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = p.entityid and p.roleid=993
where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP' and dbo.valores('TIPO', p.ConsolidatedXML) = 'PUESTO'
and NOT EXISTS (
	select 1 from entityrelation rel_secr
	where rel_secr.EntityRelatedID { (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "")} = r.EntityID
	and rel_secr.RelationType='sector-recepcion'
	and rel_secr.RolID=993 and rel_secr.RolRelatedID=993
)
and s.EntRoleID = @sedeID";



            // UNION ALL keeps every row and skips duplicate removal. All three parts bind the same
            // @sedeID parameter.
            string query = $@"{queryRecepcionesConSectores} UNION ALL {querySectoresSinRecepcion} UNION ALL {queryRecepcionesSinSector}";
            var DTOs = DapperIO.Query<SedeRecepPuestoConsulDTO>(this._connection, query, new { sedeID = sedeID }, this._transaction);
            return ToModelWithSectors(DTOs);
        }

        /// <summary>
        /// Returns an empty list for empty input. Otherwise it nests by SedeId, then SectorId, then
        /// RecepId, then PuestoId.
        /// </summary>
        private static IEnumerable<EspacioFisicoRecepPuesto> ToModelWithSectors(IEnumerable<SedeRecepPuestoConsulDTO> DTOs)
        {
            var model = new List<EspacioFisicoRecepPuesto>();
            // GroupBy keeps the order in which keys first appear. Each level copies its fields
            // from the first row of its group, relying on those columns repeating across the rows
            // of the group. Example: a sede with one sector holding two receptions of three
            // puestos each returns six rows, which become one sede, one sector, two receptions and
            // six puestos.
            foreach (var sedeGroup in DTOs.GroupBy(s => s.SedeId))
            {
                // The sede node gets only its EntRoleID and Description; its EntityID and dates
                // stay unset.
                var sede = new EspacioFisicoRecepPuesto() { EntRoleID = sedeGroup.First().SedeId, Description = sedeGroup.First().SedeDescrip };
                var lSectores = new List<EspacioFisicoRecepPuesto>();
                // Receptions without a sector all share SectorId -1, so they collect under one
                // 'General' sector for each sede.
                foreach (var sectorGroup in sedeGroup.GroupBy(s => s.SectorId))
                {
                    var sector = new EspacioFisicoRecepPuesto()
                    {
                        EntRoleID = sectorGroup.First().SectorId,
                        EntityID = sectorGroup.First().SectorEntityId,
                        EspacioFisicoDescription = sectorGroup.First().SectorDescrip,
                        Tipo = sectorGroup.First().SectorTipo,
                        Ubicacion = sectorGroup.First().SectorUbicacion,
                        DateFrom = sectorGroup.First().DateFromSector,
                        DateTo = sectorGroup.First().DateToSector
                    };

                    var lRecepciones = new List<EspacioFisicoRecepPuesto>();
                    // Only the first row of the sector group is checked. A RecepId of 0 leaves the
                    // sector with an empty Hijos list rather than null.
                    if (sectorGroup.First().RecepId != 0)
                    {
                        foreach (var recepGroup in sectorGroup.GroupBy(s => s.RecepId))
                        {
                            // idRelation holds the sector-recepcion relation id, or 0 for
                            // receptions under the 'General' sector.
                            var recep = new EspacioFisicoRecepPuesto()
                            {
                                EntRoleID = recepGroup.First().RecepId,
                                EspacioFisicoDescription = recepGroup.First().RecepDescrip,
                                Tipo = recepGroup.First().RecepTipo,
                                Ubicacion = recepGroup.First().RecepUbicacion,
                                EntityID = recepGroup.First().RecepEntityId,
                                DateFrom = recepGroup.First().DateFromRecep,
                                DateTo = recepGroup.First().DateToRecep,
                                idRelation = recepGroup.First().SectorRecepcionRelationID
                            };
                            var lPuestos = new List<EspacioFisicoRecepPuesto>();
                            // Puestos are leaves, and their Hijos is never set here.
                            foreach (var puestoGroup in recepGroup.GroupBy(r => r.PuestoId))
                            {
                                var puesto = new EspacioFisicoRecepPuesto
                                {
                                    EntRoleID = puestoGroup.First().PuestoId,
                                    EspacioFisicoDescription = puestoGroup.First().PuestoDescrip,
                                    Tipo = puestoGroup.First().PuestoTipo,
                                    Ubicacion = puestoGroup.First().PuestoUbicacion,
                                    EntityID = puestoGroup.First().PuestoEntityId,
                                    DateFrom = puestoGroup.First().DateFromPuesto,
                                    DateTo = puestoGroup.First().DateToPuesto
                                };
                                lPuestos.Add(puesto);
                            }
                            recep.Hijos = lPuestos;
                            lRecepciones.Add(recep);
                        }
                    }
                    sector.Hijos = lRecepciones;
                    lSectores.Add(sector);
                }
                sede.Hijos = lSectores;
                model.Add(sede);
            }

            return model;
        }

        /// <summary>
        /// Returns the first matching sector, or null when none matches. Matching rows must have
        /// RoleID 993 and TIPO 'SECTOR'.
        /// </summary>
        public EspacioFisicoRecepPuesto GetSectorByEntityID(string entityID, bool useCollate = false)
        {
            // COLLATE is added to sec.EntityID only when useCollate is true. dateFrom and dateTo
            // map onto DateFrom and DateTo because Dapper matches column names without regard to
            // case.
            string query = $@"
select
sec.EntRoleID
,sec.EntityID
,sec.dateFrom
,sec.dateTo
,dbo.valores('DESCRIPCION', sec.ConsolidatedXML) as EspacioFisicoDescription
,dbo.valores('TIPO', sec.ConsolidatedXML) as Tipo
,dbo.valores('UBICACION', sec.ConsolidatedXML) as Ubicacion
from entityrole sec
where sec.EntityID{(useCollate ? " COLLATE Modern_Spanish_CI_AS" : "")} = @entityID
and sec.RoleID = 993
and dbo.valores('TIPO', sec.ConsolidatedXML) = 'SECTOR'";

            // When several rows share the EntityID, QueryFirstOrDefault returns whichever row the
            // server yields first.
            return _connection.QueryFirstOrDefault<EspacioFisicoRecepPuesto>(query, new { entityID = entityID }, _transaction);
        }
    }
}
