/*
 * Reads specialties stored as entity-role rows, mostly by handing the Especialidad role and a
 * field name to the generic EntityRoleIO base, and adds two SQL queries of its own.
 * GetManyGruposEspecialidades joins specialties to the groups related to them and folds the flat
 * rows into one group object per group. GetExternalIDSxEspecialidad lists the external IDs held on
 * the relations of one given entity. Every query runs on the connection and optional transaction
 * given to the constructor, so all calls on one instance share that transaction.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public class EspecialidadIO : EntityRoleIO<Especialidad>
    {
        public EspecialidadIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }
        
        public IEnumerable<Especialidad> GetAll()
        {
            // A call with no arguments binds here rather than to the overload below, because C#
            // prefers the overload that needs no default values.
            return GetAll(Roles.Especialidad, "DESCRIPCION");
        }
        public IEnumerable<Especialidad> GetAll(IEnumerable<string> Empresas = null)
        {
            return GetAll(Roles.Especialidad, "DESCRIPCION", Empresas);
        }
        public Especialidad Get(int entRoleID)
        {
            return Get(entRoleID, "DESCRIPCION");
        }
        public IEnumerable<Especialidad> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null)
        {
            // Unlike the other lookups here, this one passes the NAME field to the base search,
            // not DESCRIPCION.
            return SearchByExternalID(Roles.Especialidad, "NAME", ExternalID, EmpresaID, Descripcion);
        }
        /// <summary>
        /// Obtiene los grupos y especialidades relacionados a las especialidades entregadas
        /// </summary>
        /// <param name="especialialidadesIDs"></param>
        /// <returns></returns>
        public IEnumerable<GrupoEspecialidades> GetManyGruposEspecialidades(IEnumerable<int> especialialidadesIDs)
        {
            // Both halves of the select list have the same four columns, one half for the group
            // and one for the specialty. Groups must have role 9970 and reach the specialty
            // through a relation with RolID 9970 and RolRelatedID 997.
            var sqlSelect =
                @"
SELECT 
	egrupo.EntRoleID,
	egrupo.EntityID,
	egrupo.ConsolidatedXML,
	dbo.valores('DESCRIPCION', egrupo.ConsolidatedXML) Description,
	esp.EntityID,
	esp.EntRoleID,
	esp.ConsolidatedXML,
	dbo.valores('DESCRIPCION', esp.ConsolidatedXML) Description
FROM 
	EntityRole esp 
INNER JOIN 
	EntityRelation er 
on 
	er.EntityRelatedID = esp.EntityID
AND 
	er.RolID = 9970
AND 
	er.RolRelatedID = 997
INNER JOIN 
	EntityRole egrupo 
on 
	egrupo.EntityID = er.EntityID
AND 
	egrupo.RoleID = 9970
WHERE 
	esp.EntRoleID in @especialialidadesIDs";
            var dict = new Dictionary<int, GrupoEspecialidades>();
            // With a single split name, Dapper searches from the right, so the split lands on the
            // second EntityID. The first four columns fill the group and the last four fill the
            // Especialidad, which is why esp.EntityID comes before esp.EntRoleID.
            DapperIO.Query<GrupoEspecialidades, Especialidad, GrupoEspecialidades>(_connection, sqlSelect, (ge, e) =>
            {
                // Rows are grouped by the group's EntRoleID. The first row for a group keeps its
                // mapped object and starts its list, and later rows only add their specialty. For
                // example, rows (G, A) and (G, B) give one G holding [A, B], and a specialty
                // related to two groups appears under both.
                if (dict.ContainsKey(ge.EntRoleID))
                {
                    dict[ge.EntRoleID].Especialidades.Add(e);
                }
                else
                {
                    ge.Especialidades = new List<Especialidad>() { e };
                    dict.Add(ge.EntRoleID, ge);
                }
                // The mapped list Dapper returns is discarded. Since buffering is on, the callback
                // has run for every row before the call returns, so dict already holds the answer.
                return ge;
            }, new { especialialidadesIDs }, _transaction, true, "EntityID");
            // Holds one entry per distinct group, and is empty when no specialty matches.
            return dict.Values;
        }
        /// <summary>
        /// Uses the Especialidad role, the same role ID the specialty join above filters on.
        /// </summary>
        public IEnumerable<Especialidad> GetMany(IEnumerable<int> entRoleIDs)
        {
            return GetMany(entRoleIDs, "DESCRIPCION", (int)Roles.Especialidad);
        }
        public IEnumerable<Especialidad> GetMany(IEnumerable<string> entityIDs)
        {
            return GetMany(entityIDs, "DESCRIPCION", (int)Roles.Especialidad);
        }
        public IEnumerable<Especialidad> Search(string Descripcion = null)
        {
            return Search(Roles.Especialidad, "DESCRIPCION", Descripcion);
        }
        public PagedList<Especialidad> Search(int start, int limit, string Descripcion = null, RangoFechas rangoFechas = null, string sort = null, string dir = null)
        {
            return Search(Roles.Especialidad, "DESCRIPCION", start, limit, Descripcion, null, rangoFechas, null, sort, dir);
        }
        public string GetExternalID(int entRoleID, string empresaID)
        {
            // The two external-ID lookups differ only in the relation type they pass: this one
            // uses SedeEspecialidad, while GetExternalIDTasy uses SistemaExternoEspecialidad.
            string sistemaExterno = RelationTypes.SedeEspecialidad;
            return this.GetExternalID(Roles.Especialidad, entRoleID, empresaID, sistemaExterno);
        }

        public IEnumerable<(int EntRoleID, string Name, string ExternalID)> GetExternalIDSxEspecialidad(string tasyEntityId)
        {
            // Names the webfeelHC database explicitly. Keeps only relations from the given entity
            // to role-997 rows whose ExternalID, after trimming, is neither missing nor blank.
            var query = @"
SELECT
    e.EntRoleID,
    dbo.valores('NAME', e.ConsolidatedXML) as Name,
    dbo.valores('ExternalID', er.XMLData) as ExternalID
FROM [webfeelHC].[dbo].[EntityRole] e
JOIN [webfeelHC].[dbo].[EntityRelation] er 
    ON e.EntityID = er.EntityRelatedID
    AND er.EntityID = @EntityId
WHERE e.RoleId = 997
AND LTRIM(RTRIM(ISNULL(dbo.valores('ExternalID', er.XMLData), ''))) <> ''";

            // Dapper fills the value tuple by column position, so the select order EntRoleID,
            // Name, ExternalID must match the tuple order.
            return _connection.Query<(int EntRoleID, string Name, string ExternalID)>(query, new { EntityId = tasyEntityId }, _transaction);
        }

        public string GetExternalIDTasy(int entRoleID, string empresaID)
        {
            string sistemaExterno = RelationTypes.SistemaExternoEspecialidad;
            return this.GetExternalID(Roles.Especialidad, entRoleID, empresaID, sistemaExterno);
        }
    }
}
