/*
 * Reads and writes sede records and the physical spaces hung under them (receptions, puestos,
 * sectors and consultorios), using SQL run through Dapper on a connection and optional transaction
 * shared with the base class. Sede lookups and searches are thin wrappers that pass the sede role
 * and the DENOMINACION description field to `EntityRoleIO`. The tree queries join EntityRole rows
 * through EntityRelation links and return one flat row per leaf. The private `ToModel`,
 * `ToModelWithSectors` and `ToConsultorioModel` methods then group those rows into nested
 * `EspacioFisicoRecepPuesto` objects through `Hijos` or `Consultorios`. Insert and update methods
 * write one record, or one batch, and return the same object they were given.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.IO.DTOs;

namespace Zenmevo.Webfeel.IO
{
    /// <summary>
    /// Every query and command uses the `_connection` and `_transaction` held by the base class, so
    /// work done here joins whatever transaction the caller opened.
    /// </summary>
    public class SedeIO : EntityRoleIO<Sede>
    {
        /// <summary>
        /// When `transaction` is null, each command runs on the connection without an explicit
        /// transaction.
        /// </summary>
        public SedeIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {}
        
		/// <summary>
		/// Loads one sede by its EntRoleID, with its description read from the DENOMINACION value
		/// of its XML.
		/// </summary>
		public Sede Get(int entRoleId)
        {
            return base.Get(entRoleId, "DENOMINACION");
        }

		/// <summary>
		/// Finds sedes linked to an external system identifier for the given company, with an
		/// optional description filter; the base method does the matching.
		/// </summary>
		public System.Collections.Generic.IEnumerable<Sede> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null)
		{
			return base.SearchByExternalID(Roles.Sede, "DENOMINACION", ExternalID, EmpresaID, Descripcion);
		}        

        /// <summary>
        /// Returns every sede whose DateFrom/DateTo window contains the current server time, with
        /// optional company and date limits added by the appended filter.
        /// </summary>
        public IEnumerable<Sede> GetAll(IEnumerable<string> Empresas = null, DateTime? desde = null, DateTime? hasta = null)
        {
            // Description is pulled out of ConsolidatedXML by `dbo.valores`, so it is null when
            // the XML has no DENOMINACION entry; a null DateFrom or DateTo counts as an open end.
            var SQL = @"
select 
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
, EntityRole.ConsolidatedXML
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, dbo.valores('DENOMINACION', EntityRole.ConsolidatedXML) as Description
--, ISNULL(dbo.valores('Calle', EntityRole.ConsolidatedXMl), '') + ISNULL(' ' + dbo.valores('nRO', EntityRole.ConsolidatedXMl), '') 
 --+ ISNULL(' ' + dbo.valores('Local', EntityRole.ConsolidatedXMl), '') AS Domicilio
 --, dbo.valores('particular', EntityRole.ConsolidatedXMl) AS Telefono

from EntityRole
where EntityRole.RoleID = 994
and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())
";

            // The appended clause refers to `@desde` and `@hasta`, so those names must stay the
            // same as the properties of the parameter object passed below.
            SQL += Util.GetFiltroEmpresas("EntityRole.EntityID", (int)Roles.Sede, Empresas, false, "@desde", "@hasta");

            // Every property of the anonymous object is offered as a parameter, and Empresas is
            // passed so the filter clause can reference it.
            return DapperIO.Query<Sede>(_connection, SQL, new { desde, hasta, Empresas }, _transaction);
        }        

        /// <summary>
        /// Paged sede search; the description field name comes from `Enums.GetCampoDescripByType`
        /// rather than being written out here.
        /// </summary>
        public PagedList<Sede> Search(int start, int limit, IEnumerable<string> empresas = null, string desc = null, RangoFechas rangoFechas = null, string sort = null, string dir = null)
        {
            return base.Search(Roles.Sede, Enums.GetCampoDescripByType(typeof(Sede)), start, limit, desc, empresas, rangoFechas, sort, dir);
        }

        /// <summary>
        /// Same paged listing as `Search`, but with no description text, so results are not
        /// narrowed by name.
        /// </summary>
        public PagedList<Sede> GetAll(int start, int limit, IEnumerable<string> empresas = null, RangoFechas rangoFechas = null, string sort = null, string dir = null)
        {
            return base.Search(Roles.Sede, Enums.GetCampoDescripByType(typeof(Sede)), start, limit, null, empresas, rangoFechas, null, sort, dir);
        }

        /// <summary>
        /// Overwrites the XML and validity dates of an existing EntityRole row. The row is matched
        /// on `recepcion.EntRoleID`.
        /// </summary>
        public async Task<EspacioFisicoRecepPuesto> UpdateRecepcion(EspacioFisicoRecepPuesto recepcion)
        {
            if (recepcion == null)
            {
                throw new ArgumentNullException("recepcion");
            }

            // Only these three columns change; EntityID, RoleID and Order keep their stored values
            // whatever the object holds.
            const string SQL = @"
UPDATE      EntityRole
SET         ConsolidatedXML = @ConsolidatedXML,
			dateFrom = @DateFrom,
			dateTo = @DateTo
WHERE       EntRoleID = @EntRoleID
";
            // The affected-row count is discarded, so an EntRoleID that matches no row completes
            // with no error and no change.
            await _connection.ExecuteAsync(
                SQL,
                recepcion,
                _transaction).ConfigureAwait(false);

            // The same instance comes back unchanged; no value is read back from the database.
            return recepcion;
        }

        /// <summary>
        /// Creates an Entity row and then its EntityRole row in one batch, and stores the new
        /// EntRoleID on the object it returns.
        /// </summary>
        public async Task<EspacioFisicoRecepPuesto> InsertRecepcion(EspacioFisicoRecepPuesto recepcion)
        {
            if (recepcion == null)
            {
                throw new ArgumentNullException("recepcion");
            }

            // The caller must set EntityID, RoleID, Order and the dates beforehand. The Entity
            // insert casts EntityID to varchar(50), and both rows receive the same XML.
            // `scope_identity()` reports the last identity value inserted in this batch, which is
            // the EntityRole row because that insert runs second.
            const string SQL = @"
INSERT INTO [Entity] ([EntityID],[CreationDate],[CreatedBy],[ConsolidatedXML])
    VALUES (
        cast(@EntityID as varchar(50))
        , GetDate()
        , null
        , @ConsolidatedXml
)

INSERT INTO [dbo].[EntityRole]
           ([EntityID]
           ,[RoleID]
           ,[ConsolidatedXML]
           ,[Order]
           ,[dateFrom]
           ,[dateTo])
     VALUES
          (@EntityID
           ,@RoleID
           ,@ConsolidatedXML
           ,@Order
           ,@DateFrom
           ,@DateTo)

SELECT CAST(scope_identity() AS INT)
";

            // The batch runs as one command, so a failure in the second insert still leaves the
            // first insert to the caller's transaction, if there is one.
            var id = await DapperIO.ExecuteScalarAsync<int>(
                _connection,
                SQL,
                recepcion,
                _transaction).ConfigureAwait(false);

            // After this line, EntRoleID holds the identity of the new EntityRole row, not
            // anything taken from the Entity row.
            recepcion.EntRoleID = id;

            return recepcion;
        }

        /// <summary>
        /// Updates a consultorio in ESPACIOS_FISICOS. The model's `EntRoleID` carries the space's
        /// ID_ESPACIO_FISICO_NUM, as it does in `InsertConsultorio` and `ToConsultorioModel`.
        /// </summary>
        public async Task<EspacioFisicoRecepPuesto> UpdateConsultorio(EspacioFisicoRecepPuesto consultorio)
        {
            if (consultorio == null)
            {
                throw new ArgumentNullException("consultorio");
            }

            // Only the description and code change; the space's type, sede and state columns keep
            // their values.
            const string SQL = @"
UPDATE ESPACIOS_FISICOS
SET  Descripcion = @EspacioFisicoDescription,
     Codigo = @Codigo
WHERE ID_ESPACIO_FISICO_NUM = @EntRoleID
";
            // As in `UpdateRecepcion`, an ID that matches nothing updates zero rows and raises no
            // error.
            await _connection.ExecuteAsync(
                SQL,
                consultorio,
                _transaction).ConfigureAwait(false);

            return consultorio;
        }

        /// <summary>
        /// Inserts a consultorio into ESPACIOS_FISICOS under the sede given by `IdPadre`, then
        /// writes the new space ID into `EntRoleID`.
        /// </summary>
        public async Task<EspacioFisicoRecepPuesto> InsertConsultorio(EspacioFisicoRecepPuesto consultorio)
        {
            if (consultorio == null)
            {
                throw new ArgumentNullException("consultorio");
            }

            // The type and state columns receive fixed literals, so every row inserted here gets
            // the same values for them.
            const string SQL = @"
INSERT INTO [dbo].[ESPACIOS_FISICOS]
           ([Descripcion]
           ,[ID_TIPO_ESPACIO_FISICO_NUM]
           ,[ID_SEDE_NUM]
           ,[ID_ESTADO_REGISTRO]
           ,[Codigo])
     VALUES
          (@EspacioFisicoDescription
           ,2
           ,@IdPadre
           ,'A'
           ,@Codigo)

SELECT CAST(scope_identity() AS INT)
";

            // The scalar returned is the identity of the new ESPACIOS_FISICOS row.
            var id = await DapperIO.ExecuteScalarAsync<int>(
                _connection,
                SQL,
                consultorio,
                _transaction).ConfigureAwait(false);

            consultorio.EntRoleID = id;

            return consultorio;
        }

        /// <summary>
        /// Returns sedes with their receptions and each reception's puestos, optionally narrowed to
        /// one sede and/or one reception.
        /// </summary>
        public IEnumerable<EspacioFisicoRecepPuesto> GetSedesRecepcionesPuestos(int? idSede = null, int? idRecepcion = null, bool useCollate = false)
        {
            // All joins are inner joins, so a sede with no reception, or a reception with no
            // puesto of TIPO PUESTO, produces no row. When `useCollate` is true, each cross-table
            // ID comparison gets `COLLATE Modern_Spanish_CI_AS` so that columns stored with
            // different collations can still be compared.
            var SQL = @"
select 
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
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
--,* 
from 
entityrole s
inner join entityrelation rel_sr 
on s.RoleID=994 and s.EntityID=rel_sr.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @"
inner join entityrole r
on rel_sr.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = r.EntityID and r.RoleID = 993
inner join entityrelation rel_rp
on r.entityid = rel_rp.entityid  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" and rel_rp.relationtype='recepcion-puesto' and rel_rp.RolID=993 and rel_rp.RolRelatedID=993
inner join entityrole p
on rel_rp.entityrelatedid  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = p.entityid and p.roleid=993
where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP' and dbo.valores('TIPO', p.ConsolidatedXML) = 'PUESTO'
";

            // The IDs are nullable ints written into the text with `ToString`, and each one adds
            // an extra AND condition after the TIPO filter.
            if (idSede != null)
            {
                SQL = SQL + " AND s.EntRoleID = " + idSede.ToString();
            }
            if (idRecepcion != null)
            {
                SQL = SQL + " AND r.EntRoleID = " + idRecepcion.ToString();
            }

            // No parameter object is needed because every value is already part of the SQL text.
            var dto = DapperIO.Query<SedeRecepPuestoConsulDTO>(
                _connection,
                SQL, 
                null,
                _transaction);

            // Each row is one sede, reception and puesto combination; `ToModel` folds the rows
            // into a sede, then reception, then puesto tree.
            return ToModel(dto);
        }

        /// <summary>
        /// Builds a sede, then sector, then reception, then puesto tree by joining three queries
        /// with UNION ALL. The first query covers the full chains, the second covers sectors with
        /// no linked reception, and the third covers receptions that belong to no sector.
        /// </summary>
        public IEnumerable<EspacioFisicoRecepPuesto> GetSedesSectoresRecepcionesPuestos(int? idSede = null, bool useCollate = false)
        {
            // Full chains only: the sede reaches its sector by a 'sede-sector' link, the sector
            // reaches its reception by a 'sector-recepcion' link, and the reception reaches its
            // puesto by a 'recepcion-puesto' link. The id of the sector-reception link is carried
            // along as SectorRecepcionRelationID.
            var SQL = @"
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
--,*
from
entityrole s
inner join entityrelation rel_ss
on s.RoleID=994 and s.EntityID=rel_ss.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" and rel_ss.RelationType='sede-sector'
inner join entityrole sec
on rel_ss.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = sec.EntityID and sec.RoleID = 993
inner join entityrelation rel_secr
on sec.EntityID=rel_secr.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" and rel_secr.RelationType='sector-recepcion' and rel_secr.RolID=993 and rel_secr.RolRelatedID=993
inner join entityrole r
on rel_secr.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = r.EntityID and r.RoleID = 993
inner join entityrelation rel_rp
on r.entityid = rel_rp.entityid  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" and rel_rp.relationtype='recepcion-puesto' and rel_rp.RolID=993 and rel_rp.RolRelatedID=993
inner join entityrole p
on rel_rp.entityrelatedid  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = p.entityid and p.roleid=993
where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP' and dbo.valores('TIPO', p.ConsolidatedXML) = 'PUESTO'
";

            // The sede filter must be added to all three parts separately, because each SELECT in
            // the UNION ALL has its own WHERE.
            if (idSede != null)
            {
                SQL = SQL + " AND s.EntRoleID = " + idSede.ToString();
            }

            // Receptions with no 'sector-recepcion' link pointing at them are placed under a
            // synthetic sector with id -1 and the label 'Recepciones sin sector'. Their relation
            // ID is 0 because no sector link exists.
            var SQL_SIN_SECTOR = @"
select
s.EntRoleID		SedeId
,s.EntityID		SedeEntityId
,dbo.valores('DENOMINACION', s.ConsolidatedXML)		SedeDescrip
,-1				SectorId
,NULL			SectorEntityId
,NULL			DateFromSector
,NULL			DateToSector
,'Recepciones sin sector'	SectorDescrip
,'SECTOR'		SectorTipo
,NULL			SectorUbicacion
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
,0				SectorRecepcionRelationID
from
entityrole s
inner join entityrelation rel_sr
on s.RoleID=994 and s.EntityID=rel_sr.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @"
inner join entityrole r
on rel_sr.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = r.EntityID and r.RoleID = 993
inner join entityrelation rel_rp
on r.entityid = rel_rp.entityid  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" and rel_rp.relationtype='recepcion-puesto' and rel_rp.RolID=993 and rel_rp.RolRelatedID=993
inner join entityrole p
on rel_rp.entityrelatedid  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = p.entityid and p.roleid=993
where dbo.valores('TIPO', r.ConsolidatedXML) = 'RECEP' and dbo.valores('TIPO', p.ConsolidatedXML) = 'PUESTO'
and NOT EXISTS (
	select 1 from entityrelation rel_secr
	where rel_secr.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = r.EntityID
	and rel_secr.RelationType='sector-recepcion'
	and rel_secr.RolID=993 and rel_secr.RolRelatedID=993
)
";

            // This AND condition follows the closing parenthesis of NOT EXISTS, so it applies to
            // the outer WHERE.
            if (idSede != null)
            {
                SQL_SIN_SECTOR = SQL_SIN_SECTOR + " AND s.EntRoleID = " + idSede.ToString();
            }

            // Sectors that have no outgoing 'sector-recepcion' link are returned once, with every
            // reception and puesto column NULL. A sector whose receptions all lack puestos matches
            // neither this query nor the first one.
            var SQL_SECTOR_VACIOS = @"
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
on s.RoleID=994 and s.EntityID=rel_ss.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" and rel_ss.RelationType='sede-sector'
inner join entityrole sec
on rel_ss.EntityRelatedID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = sec.EntityID and sec.RoleID = 993
where NOT EXISTS (
	select 1 from entityrelation rel_secr
	where rel_secr.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = sec.EntityID
	and rel_secr.RelationType='sector-recepcion'
	and rel_secr.RolID=993 and rel_secr.RolRelatedID=993
)
";

            // Same sede filter as above, applied to the empty-sector query.
            if (idSede != null)
            {
                SQL_SECTOR_VACIOS = SQL_SECTOR_VACIOS + " AND s.EntRoleID = " + idSede.ToString();
            }

            // UNION ALL takes its column names from the first SELECT and matches columns by
            // position. The three queries must therefore keep the same column count and order.
            var sql = SQL + " UNION ALL " + SQL_SECTOR_VACIOS + " UNION ALL " + SQL_SIN_SECTOR;

            var dto = DapperIO.Query<SedeRecepPuestoConsulDTO>(
                _connection,
                sql,
                null,
                _transaction);

            // Rows from all three parts are grouped together in memory, so the synthetic -1 sector
            // sits beside the real sectors of the same sede.
            return ToModelWithSectors(dto);
        }

        /// <summary>
        /// Returns one sede-shaped object whose `Hijos` are receptions, each holding the
        /// consultorios linked to it. When every availability argument is supplied and
        /// `soloDisponibles` is true, consultorios already taken by a schedule that overlaps the
        /// requested day, time and date range are left out.
        /// </summary>
        public EspacioFisicoRecepPuesto GetConsultoriosBySede(
            int? idSede = null, 
            int? diaSemana = null, 
            DateTime? fechaDesde = null, 
            DateTime? fechaHasta = null, 
            TimeSpan? horaDesde = null, 
            TimeSpan? horaHasta = null, 
            int? IDEspacioFisico = null,
            bool soloDisponibles = false,
            bool useCollate = false)
        {
            // Each entry is a full boolean condition; they are later joined with AND under a
            // single WHERE.
            var filtros = new List<string>();

            // Reaches consultorios through a 'sede-recepcion' link and then a
            // 'recepcion-consultorios' link. The last join compares the two sides as NVARCHAR
            // because it matches a relation ID to the numeric ESPACIOS_FISICOS key. The link's own
            // dates and id become the consultorio's validity and relation ID.
            var SQL = @"
SELECT
	  s.EntRoleID             SedeId
	, s.EntityID              SedeEntityId
	, r.EntRoleID             RecepId
	, r.EntityID              RecepEntityId
	, c.Codigo                CodigoConsultorio
	, c.Descripcion           ConsultorioDescripcion
	, c.ID_ESPACIO_FISICO_NUM ConsultorioID
	, rel_rp.DateFrom         DateFromConsul
	, rel_rp.DateTo           DateToConsul
	, rel_rp.idRelation       ConsultorioRelationID
FROM
	EntityRole s
	INNER JOIN
		entityrelation rel_sr ON
			s.RoleID=994 AND
			s.EntityID = rel_sr.EntityID " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" AND
			rel_sr.RolRelatedID = 993 AND
			rel_sr.RelationType = 'sede-recepcion'
	INNER JOIN
		entityrole r ON
			rel_sr.EntityRelatedID  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = r.EntityID AND
			r.RoleID = 993
	INNER JOIN
		EntityRelation rel_rp ON
			r.EntityID = rel_rp.entityid  " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" AND
			rel_rp.RelationType = 'recepcion-consultorios' AND
			rel_rp.RolID = 993
	INNER JOIN
		ESPACIOS_FISICOS c ON
			CAST(rel_rp.EntityRelatedID AS NVARCHAR) " + (useCollate ? "COLLATE Modern_Spanish_CI_AS " : "") + @" = CAST(c.ID_ESPACIO_FISICO_NUM AS NVARCHAR) ";

            // Uses a real parameter, unlike the ID filters in the tree queries.
            if (idSede != null)
            {
                filtros.Add("s.EntRoleID = @idSede");
            }

            // `fechaHasta` is not required here: the SQL treats a null `@DateTo` as an open-ended
            // range.
            if (diaSemana != null && fechaDesde != null && horaDesde != null && horaHasta != null && soloDisponibles == true)
            {
                // A space counts as occupied when a schedule on the same weekday overlaps in time
                // and in validity. The time test is inclusive: a request from 10:00 to 11:00
                // against a schedule from 09:00 to 10:00 gives 10:00 <= 10:00 and 11:00 >= 09:00,
                // so the space is treated as taken. Rows whose space is NULL or 0 are ignored. The
                // text leaves `NOT IN (` open on purpose.
                const string filtroDiaSemana = @"
	-- Excluimos los espacios fisicos ocupados
	c.ID_ESPACIO_FISICO_NUM NOT IN (
		SELECT
			ID_ESPACIO_FISICO_NUM
		FROM 
			Esquemas_Efectores
		WHERE
			ID_ESPACIO_FISICO_NUM IS NOT NULL
		AND 
			ID_ESPACIO_FISICO_NUM <> 0
		AND	
			-- Ocupados en el dia del esquema
			DIA_N = @DIA_N
		AND
			-- Ocupados en el horario del esquema
			(
				(@HoraDesde <= HORA_HASTA_H) 
			AND 
				(@HoraHasta >= HORA_DESDE_H)
			) 
		AND 
			-- Vigentes
			(
				(VIGENCIA_HASTA_F IS NULL OR @DateFrom <= VIGENCIA_HASTA_F) 
			AND 
				(@DateTo IS NULL OR @DateTo >= VIGENCIA_DESDE_F)
			)
		";

                // When the schedule being edited already holds a space, that space is dropped from
                // the occupied list, so it can still be offered as available.
                if (IDEspacioFisico != null)
                {
                    const string filtroDiaSemanaConEsq = @"
		AND
			-- Que no cuente el espacio fisico que ya tiene el esquema si es que tiene
			ID_ESPACIO_FISICO_NUM <> @IDEspacioFisico
";
                    // The trailing parenthesis closes the `NOT IN (` opened in `filtroDiaSemana`.
                    // Both branches must add it.
                    filtros.Add(filtroDiaSemana + filtroDiaSemanaConEsq + "\n)");
                }
                else
                {
                    filtros.Add(filtroDiaSemana + "\n)");
                }
            }

            // With no filters, no WHERE is added and every linked consultorio is returned.
            if (filtros.Any())
            {
                SQL = SQL + @"
	WHERE
		" + string.Join(@"
	AND
		", filtros);
            }

            // Hours are sent as date-times anchored on 1900-01-01; for example, 08:30 becomes
            // 1900-01-01 08:30:00. A null hour stays null.
            DateTime? horaDesdeDate = null;
            if (horaDesde != null)
            {
                // The parse does not depend on user input, because the date text is fixed.
                horaDesdeDate = DateTime.Parse("1900-01-01").Add(horaDesde.Value);
            }
            DateTime? horaHastaDate = null;
            if (horaHasta != null)
            {
                horaHastaDate = DateTime.Parse("1900-01-01").Add(horaHasta.Value);
            }

            // Some values appear twice, under the method's own names and under the names the
            // availability SQL uses (`DIA_N`, `DateFrom`, `DateTo`). Names the SQL never
            // references are simply unused parameters.
            var dto = DapperIO.Query<SedeRecepPuestoConsulDTO>(
                _connection,
                SQL,
                new { 
                    idSede,
                    diaSemana,
                    fechaDesde,
                    fechaHasta,
                    horaDesde = horaDesdeDate,
                    horaHasta = horaHastaDate,
                    IDEspacioFisico,
                    soloDisponibles,
                    DIA_N = diaSemana,
                    DateFrom = fechaDesde,
                    DateTo = fechaHasta
                },
                _transaction);

            // All returned rows are folded into a single sede object, even when no `idSede` was
            // given.
            return ToConsultorioModel(dto);
        }

        /// <summary>
        /// Groups rows by reception, then by consultorio code, taking each group's field values
        /// from its first row. The sede ID and EntityID are rewritten on every reception group, so
        /// the last group wins. With no rows, the result is a blank object with an empty `Hijos`
        /// list.
        /// </summary>
        private static EspacioFisicoRecepPuesto ToConsultorioModel(IEnumerable<SedeRecepPuestoConsulDTO> DTOs)
        {
            var sede_modelo = new EspacioFisicoRecepPuesto();
            var receps_modelo = new List<EspacioFisicoRecepPuesto>();
            // LINQ-to-objects `GroupBy` keeps groups in the order their keys first appear, so
            // receptions come out in query order.
            foreach (var item_recep in DTOs.GroupBy(s => s.RecepId))
            {
                // These two assignments only make sense when all rows share one sede, which is the
                // case when `idSede` was passed.
                sede_modelo.EntRoleID = item_recep.First().SedeId;
                sede_modelo.EntityID = item_recep.First().SedeEntityId;

                var recep_modelo = new EspacioFisicoRecepPuesto
                {
                    EntRoleID = item_recep.First().RecepId,
                    EntityID = item_recep.First().RecepEntityId
                };

                var consultorios_modelo = new List<EspacioFisicoRecepPuesto>();
                // Rows with the same consultorio code under one reception collapse into one entry
                // built from the first row, so a second link for that code is not represented.
                foreach (var item_consultorio in item_recep.GroupBy(r => r.CodigoConsultorio))
                {
                    var consultorio_modelo = new EspacioFisicoRecepPuesto
                    {
                        Codigo = item_consultorio.First().CodigoConsultorio,
                        EspacioFisicoDescription = item_consultorio.First().ConsultorioDescripcion,
                        EntRoleID = item_consultorio.First().ConsultorioID,
                        DateFrom = item_consultorio.First().DateFromConsul,
                        DateTo = item_consultorio.First().DateToConsul,
                        idRelation = item_consultorio.First().ConsultorioRelationID
                    };

                    consultorios_modelo.Add(consultorio_modelo);
                }
                recep_modelo.Consultorios = consultorios_modelo;

                receps_modelo.Add(recep_modelo);
            }

            sede_modelo.Hijos = receps_modelo;

            return sede_modelo;
        }

        /// <summary>
        /// Turns flat sede/reception/puesto rows into a three-level tree by grouping on SedeId,
        /// then RecepId, then PuestoId. Each node takes its values from the first row of its group,
        /// and groups keep query order.
        /// </summary>
        private static IEnumerable<EspacioFisicoRecepPuesto> ToModel(IEnumerable<SedeRecepPuestoConsulDTO> DTOs)
        {
            var sedes_modelo = new List<EspacioFisicoRecepPuesto>();
            // Sede nodes set only EntRoleID and Description; their EntityID is not filled in even
            // though the query returns it.
            foreach (var item_sede in DTOs.GroupBy(s => s.SedeId))
            {
                var sede_modelo = new EspacioFisicoRecepPuesto
                {
                    EntRoleID = item_sede.First().SedeId,
                    Description = item_sede.First().SedeDescrip
                };

                var receps_modelo = new List<EspacioFisicoRecepPuesto>();
                foreach (var item_recep in item_sede.GroupBy(s => s.RecepId))
                {
                    var recep_modelo = new EspacioFisicoRecepPuesto
                    {
                        EntRoleID = item_recep.First().RecepId,
                        EspacioFisicoDescription = item_recep.First().RecepDescrip,
                        Tipo = item_recep.First().RecepTipo,
                        Ubicacion = item_recep.First().RecepUbicacion,
                        EntityID = item_recep.First().RecepEntityId,
                        DateFrom = item_recep.First().DateFromRecep,
                        DateTo = item_recep.First().DateToRecep
                    };

                    var puestos_modelo = new List<EspacioFisicoRecepPuesto>();
                    // A puesto linked twice to the same reception becomes one node.
                    foreach (var item_puesto in item_recep.GroupBy(r => r.PuestoId))
                    {
                        var puesto_modelo = new EspacioFisicoRecepPuesto
                        {
                            EntRoleID = item_puesto.First().PuestoId,
                            EspacioFisicoDescription = item_puesto.First().PuestoDescrip,
                            Tipo = item_puesto.First().PuestoTipo,
                            Ubicacion = item_puesto.First().PuestoUbicacion,
                            EntityID = item_puesto.First().PuestoEntityId,
                            DateFrom = item_puesto.First().DateFromPuesto,
                            DateTo = item_puesto.First().DateToPuesto
                        };

                        puestos_modelo.Add(puesto_modelo);
                    }
                    recep_modelo.Hijos = puestos_modelo;

                    receps_modelo.Add(recep_modelo);
                }
                sede_modelo.Hijos = receps_modelo;

                sedes_modelo.Add(sede_modelo);
            }

            return sedes_modelo;
        }

        /// <summary>
        /// Works like `ToModel` with a sector level added between sede and reception. Sector -1
        /// holds the receptions that have no sector, and each reception's `idRelation` carries its
        /// sector-reception link ID, or 0 for that group.
        /// </summary>
        private static IEnumerable<EspacioFisicoRecepPuesto> ToModelWithSectors(IEnumerable<SedeRecepPuestoConsulDTO> DTOs)
        {
            var sedes_modelo = new List<EspacioFisicoRecepPuesto>();
            foreach (var item_sede in DTOs.GroupBy(s => s.SedeId))
            {
                var sede_modelo = new EspacioFisicoRecepPuesto
                {
                    EntRoleID = item_sede.First().SedeId,
                    Description = item_sede.First().SedeDescrip
                };

                var sectores_modelo = new List<EspacioFisicoRecepPuesto>();
                // The real sectors of a sede and the synthetic -1 group are siblings here, ordered
                // by where their rows first appear in the union.
                foreach (var item_sector in item_sede.GroupBy(s => s.SectorId))
                {
                    var sector_modelo = new EspacioFisicoRecepPuesto
                    {
                        EntRoleID = item_sector.First().SectorId,
                        EntityID = item_sector.First().SectorEntityId,
                        EspacioFisicoDescription = item_sector.First().SectorDescrip,
                        Tipo = item_sector.First().SectorTipo,
                        Ubicacion = item_sector.First().SectorUbicacion,
                        DateFrom = item_sector.First().DateFromSector,
                        DateTo = item_sector.First().DateToSector
                    };

                    var receps_modelo = new List<EspacioFisicoRecepPuesto>();
                    // Empty-sector rows select NULL for RecepId. This check relies on that NULL
                    // reading back as 0, so that such sectors get an empty reception list instead
                    // of one blank reception.
                    if (item_sector.First().RecepId != 0)
                    {
                        // Only the first row is tested. This is enough because each sector's rows
                        // come either from the empty-sector query or from the other two, never
                        // from both.
                        foreach (var item_recep in item_sector.GroupBy(s => s.RecepId))
                        {
                            var recep_modelo = new EspacioFisicoRecepPuesto
                            {
                                EntRoleID = item_recep.First().RecepId,
                                EspacioFisicoDescription = item_recep.First().RecepDescrip,
                                Tipo = item_recep.First().RecepTipo,
                                Ubicacion = item_recep.First().RecepUbicacion,
                                EntityID = item_recep.First().RecepEntityId,
                                DateFrom = item_recep.First().DateFromRecep,
                                DateTo = item_recep.First().DateToRecep,
                                idRelation = item_recep.First().SectorRecepcionRelationID
                            };

                            var puestos_modelo = new List<EspacioFisicoRecepPuesto>();
                            foreach (var item_puesto in item_recep.GroupBy(r => r.PuestoId))
                            {
                                var puesto_modelo = new EspacioFisicoRecepPuesto
                                {
                                    EntRoleID = item_puesto.First().PuestoId,
                                    EspacioFisicoDescription = item_puesto.First().PuestoDescrip,
                                    Tipo = item_puesto.First().PuestoTipo,
                                    Ubicacion = item_puesto.First().PuestoUbicacion,
                                    EntityID = item_puesto.First().PuestoEntityId,
                                    DateFrom = item_puesto.First().DateFromPuesto,
                                    DateTo = item_puesto.First().DateToPuesto
                                };

                                puestos_modelo.Add(puesto_modelo);
                            }
                            recep_modelo.Hijos = puestos_modelo;

                            receps_modelo.Add(recep_modelo);
                        }
                    }
                    // `Hijos` is always set, even to an empty list, so consumers can iterate
                    // without a null check.
                    sector_modelo.Hijos = receps_modelo;

                    sectores_modelo.Add(sector_modelo);
                }

                sede_modelo.Hijos = sectores_modelo;
                sedes_modelo.Add(sede_modelo);
            }

            return sedes_modelo;
        }

		/// <summary>
		/// Looks up the external system ID stored for a sede and company through a relation of the
		/// given type.
		/// </summary>
		public string GetExternalID(int entRoleID, string empresaID, string relationType = "")
		{
			// An empty string and null are treated alike and replaced by the default sede
			// external-system relation type.
			if (string.IsNullOrEmpty(relationType))
			{
				relationType = RelationTypes.SistemaExternoSede;
			}

			return GetExternalID(Roles.Sede, entRoleID, empresaID, relationType);
		}
    }
}
