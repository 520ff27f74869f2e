/*
 * Reads role 996 entity roles that are in force at the current server time, mapping values from
 * their consolidated XML onto SistemaExterno, with GetAll and SearchByDenominacion each passing a
 * where fragment and parameters to one shared query.
 */
using System.Collections.Generic;
using System.Data;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    public class SistemasExternosIO : EntityRoleIO<SistemaExterno>
    {

        public SistemasExternosIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        public IEnumerable<SistemaExterno> GetAll()
        {
            // A role counts as active when each of DateFrom and DateTo is null or encloses the
            // current server time.
            var where = "and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())";
            return HaceGet(where);
        }

        public IEnumerable<SistemaExterno> SearchByDenominacion(string denominacion)
        {
            // Adds an exact match on the DENOMINACION value, bound as a parameter.
            var where = @"
and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())
AND dbo.valores('DENOMINACION', EntityRole.ConsolidatedXML) = @denominacion";
            return HaceGet(where, new {denominacion = denominacion});
        }

        /// <summary>
        /// clausulaWhere is appended right after the RoleID condition, so it must start with "and"
        /// or be empty.
        /// </summary>
        protected IEnumerable<SistemaExterno> HaceGet(string clausulaWhere, object parametros = null)
        {
            var sql = @"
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
, dbo.valores('SOAPURL', EntityRole.ConsolidatedXML) as SOAPURL
, dbo.valores('BD', EntityRole.ConsolidatedXML) as BD

from EntityRole
where EntityRole.RoleID = 996
" + clausulaWhere;

            return DapperIO.Query<SistemaExterno>(_connection, sql, parametros, _transaction);
        }
    }
}
