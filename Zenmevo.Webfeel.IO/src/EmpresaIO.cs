/*
 * Reads company records: EntityRole rows with RoleID 995. Lookups are the full list, or a match by
 * CUIT or by DENOMINACION value taken from ConsolidatedXML. Each public method adds its own
 * filter, which keeps only rows valid now, and passes it to HaceGet. HaceGet appends it to a fixed
 * select.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;
using System.Data;

namespace Zenmevo.Webfeel.IO {

    public class EmpresaIO : EntityRoleIO<Empresa>
    {
        public EmpresaIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }


        public IEnumerable<Empresa> GetAll()
        {
            // A null DateFrom or DateTo counts as open, so a row with both null is always
            // included.
            string clausulaWhere = "and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())";

            return HaceGet(clausulaWhere);
        }

        public IEnumerable<Empresa> SearchByCUIT(string cuit)
        {
            string clausulaWhere = @"
and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())
AND dbo.valores('CUIT', EntityRole.ConsolidatedXML) = @cuit";

            return HaceGet(clausulaWhere, new { cuit = cuit });
        }

        public IEnumerable<Empresa> SearchByDenominacion(string denominacion)
        {
            string clausulaWhere = @"
and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())
AND dbo.valores('DENOMINACION', EntityRole.ConsolidatedXML) = @denominacion";

            return HaceGet(clausulaWhere, new { denominacion = denominacion });
        }

        /// <summary>
        /// clausulaWhere is appended directly after the RoleID condition, so it must begin with
        /// 'and'. Values must travel in parametros, not in the text.
        /// </summary>
        protected IEnumerable<Empresa> HaceGet(string clausulaWhere, object parametros = null)
        {
            string sql = @"
select 
EntityRole.EntRoleID
, EntityRole.EntityID
, EntityRole.RoleID
, EntityRole.ConsolidatedXML
, EntityRole.[Order]
, EntityRole.DateFrom
, EntityRole.DateTo
, dbo.valores('DENOMINACION', EntityRole.ConsolidatedXML) as Description
, dbo.valores('ConnectionString', EntityRole.ConsolidatedXML) as ConnectionString
, dbo.valores('BD', EntityRole.ConsolidatedXML) as BD

from EntityRole
where EntityRole.RoleID = 995
" + clausulaWhere;
            return DapperIO.Query<Empresa>(_connection, sql, parametros, _transaction, true);
        }
    }
}
