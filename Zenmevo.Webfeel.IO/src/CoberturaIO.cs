/*
 * Reads coverage records stored as EntityRole rows, together with the plans linked to them. The
 * simple lookups fix the Cobertura role and a description field and then delegate to the
 * EntityRoleIO base. SearchByTipoFacturacion returns only role row IDs whose chosen XML field
 * equals 1. GetByPlan resolves the coverage tied to one plan. GetAllConPlanes loads the coverages
 * and plans that are valid now in one multi-mapped query and groups the plans under their
 * coverage.
 */
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.IO
{
    public class CoberturaIO : EntityRoleIO<Cobertura>
    {
        public CoberturaIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction = null)
        : base(connection, transaction)
        { }

        /// <summary>
        /// Coberturas are read under the Cobertura role throughout this class.
        /// </summary>
        public Cobertura Get(int ID, string campo = "DENOMINACION")
        {
            return this.Get((int)Roles.Cobertura, ID, campo);
        }

        public IEnumerable<Cobertura> GetByEntityID(string entityId, string campo = "DENOMINACION")
        {
            return GetByEntityID((int)Roles.Cobertura, entityId, campo);
        }

        public IEnumerable<int> SearchByTipoFacturacion(Roles roleId, string CampoTipo)
        {
            // The field name is bound as a parameter, so dbo.valores reads it as data and does not
            // treat it as SQL.
            var _where = @"WHERE EntityRole.RoleID = @RoleID AND dbo.valores(@CampoTipo, EntityRole.ConsolidatedXML) = 1";

            // Unlike the other lookups, the role comes from the caller and is not fixed to
            // Cobertura.
            return HaceGetCobertura(_where, new { RoleID = (int) roleId,
                CampoTipo });
        }

        protected IEnumerable<int> HaceGetCobertura(string where, object param)
        {
            // Only EntRoleID is selected, and the caller's where text is appended as written.
            var queryString = @"
SELECT        
EntityRole.EntRoleID
FROM EntityRole 
" + where;

            return DapperIO.Query<int>(_connection, queryString, param, _transaction);
        }

        public IEnumerable<Cobertura> GetByPlan(int planERID, string Campo = "DENOMINACION")
        {
            // max() keeps at most one coverage per plan; if a plan is linked to coverage rows 12
            // and 15, only 15 is returned.
            var where = @"
WHERE EntityRole.EntRoleID IN (
	select max(err.EntityRolID)
	from EntityRolRelation err
	inner join EntityRole os
	on err.EntityRolID = os.EntRoleID and os.RoleID = @roleId
	where err.EntityRolIDRelated = @planERID
)";

            return HaceGet(where, new { planERID, roleId = (int)Roles.Cobertura, Campo });
        }

        public IEnumerable<Cobertura> GetAllConPlanes(string Campo = "DENOMINACION", string CampoPlan = "PLAN")
        {
            // Coverage rows must have role 30 and plan rows role 34, both active today (a NULL
            // date counts as open), and coverages with an empty description are dropped; the empty
            // split column marks where the Plan columns begin for multi-mapping.
            var queryString = String.Format(@"
--declare @CampoDescrip varchar(99) = 'DENOMINACION'
--declare @CampoDescripPlan varchar(99) = 'PLAN'

SELECT        
Cob.EntRoleID
, Cob.EntityID
, Cob.RoleID
, Cob.ConsolidatedXML		ConsolidatedXml
, Cob.[Order]
, Cob.DateFrom
, Cob.DateTo
, dbo.valores(@CampoDescrip, Cob.ConsolidatedXML) as Description
, '' AS split
, Pla.EntRoleID
, Pla.EntityID
, Pla.RoleID
, Pla.ConsolidatedXML		ConsolidatedXml
, Pla.[Order]
, Pla.DateFrom
, Pla.DateTo
, dbo.valores(@CampoDescripPlan, Pla.ConsolidatedXML) as Description

FROM EntityRole Cob
INNER JOIN EntityRolRelation err on Cob.EntRoleID = err.EntityRolID
INNER JOIN EntityRole Pla on err.EntityRolIDRelated = Pla.EntRoleID

WHERE Cob.RoleID = {0} and Pla.RoleID = {1}
AND (Cob.DateFrom IS NULL OR Cob.DateFrom <= GETDATE())
AND (Cob.DateTo IS NULL OR Cob.DateTo >= GETDATE())
AND (Pla.DateFrom IS NULL OR Pla.DateFrom <= GETDATE())
AND (Pla.DateTo IS NULL OR Pla.DateTo >= GETDATE())
AND LEN(ISNULL(dbo.valores(@CampoDescrip, Cob.ConsolidatedXML), '')) > 0
ORDER BY dbo.valores(@CampoDescrip, Cob.ConsolidatedXML), dbo.valores(@CampoDescripPlan, Pla.ConsolidatedXML)
", 30, 34);

            // The dictionary merges the many rows a coverage produces into one object, keyed by
            // EntRoleID.
            var dictionary = new Dictionary<int, Cobertura>();
            // The set holds only the plan IDs of the coverage added most recently and is cleared
            // for each new one, so it relies on each coverage's rows arriving together.
            var planesEstaCob = new HashSet<int>();
            DapperIO.Query<Cobertura,Plan, Cobertura>(
                _connection,
                queryString,
                (_cob, _plan) =>
                {
                    Cobertura cob;

                    if (!dictionary.TryGetValue(_cob.EntRoleID, out cob))
                    {
                        cob = _cob;
                        cob.Planes = new List<Plan>();
                        dictionary.Add(cob.EntRoleID, cob);
                        planesEstaCob.Clear();
                    }
                    // Skips rows with no plan and plans already attached to this coverage.
                    if (_plan != null && !planesEstaCob.Contains(_plan.EntRoleID))
                    {
                        ((List<Plan>)cob.Planes).Add(_plan);
                        planesEstaCob.Add(_plan.EntRoleID);
                    }

                    return cob;
                },
                param: new { CampoDescrip = Campo, CampoDescripPlan = CampoPlan },
                transaction: _transaction,
                splitOn: "split",
                commandTimeout: 240
                );

            // Returns the merged coverages, each with its deduplicated plan list.
            return dictionary.Values.AsEnumerable();
        }

        public IEnumerable<Cobertura> SearchByExternalID(string ExternalID, string EmpresaID, string Descripcion = null)
        {
            // Fixes the Cobertura role and the DENOMINACION field for the base search.
            return SearchByExternalID(Roles.Cobertura, "DENOMINACION", ExternalID, EmpresaID, Descripcion);
        }
    }
}
