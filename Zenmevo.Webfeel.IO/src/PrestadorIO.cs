    /*
     * Reads Prestador records from EntityRole rows with RoleID 20, using the dbo.valores SQL
     * function to pull the description, connection string and database values out of
     * ConsolidatedXML. The public methods differ only in the extra conditions they pass to
     * HaceGet, which appends them after its fixed WHERE.
     */
    namespace Zenmevo.Webfeel.IO
    {
        using System.Collections.Generic;
        using System.Data;
        using System.Data.SqlClient;
        using System.Linq;
        using Dapper;
        using Zenmevo.Webfeel.Models;

        public class PrestadorIO : EntityRoleIO<Prestador>   {

            public PrestadorIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
            {
            }

            public IEnumerable<Prestador> GetAll()
            {
                // Keeps only rows whose validity range includes the database server's current
                // time; a null DateFrom or DateTo counts as open-ended.
                string clausulaWhere =
                    "and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())";

                return this.HaceGet(clausulaWhere);
            }

            public IEnumerable<Prestador> SearchByDenominacion(string denominacion)
            {
              // Applies the same validity filter plus an exact, not partial, match on the
              // DENOMINACION value.
              string clausulaWhere = @"
and (EntityRole.DateFrom is null or EntityRole.DateFrom <= GETDATE()) and (EntityRole.DateTo is null or EntityRole.DateTo >= GETDATE())
AND dbo.valores('DENOMINACION', EntityRole.ConsolidatedXML) = @denominacion";

              return this.HaceGet(clausulaWhere, new { denominacion });
            }

            /// <summary>
            /// clausulaWhere is concatenated after the fixed RoleID condition, so it must be empty
            /// or start with AND.
            /// </summary>
            protected IEnumerable<Prestador> HaceGet(string clausulaWhere, object parametros = null)
            {
                var query =
                    "" + @"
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
where EntityRole.RoleID = 20
" + clausulaWhere;

                return DapperIO.Query<Prestador>(_connection, query, parametros, _transaction);
            }
        }
    }
