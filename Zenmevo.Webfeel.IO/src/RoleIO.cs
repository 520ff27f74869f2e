/*
 * Synchronous role reads and the RoleIO constructor. The constructor hands the connection and
 * optional transaction to the base IO class, and both parts of the partial class use them.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public partial class RoleIO : IO
    {
        public RoleIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        public IEnumerable<Role> Get()
        {
            string query = "SELECT RoleID, RoleDesc Description, RoleSchema, RoleSchemaLoc, XmlData FROM Roles";

            return DapperIO.Query<Role>(this._connection, query, transaction: this._transaction);
        }

        public Role Get(int RoleID)
        {
            string query = "SELECT RoleID, RoleDesc Description, RoleSchema, RoleSchemaLoc, XmlData FROM Roles WHERE RoleID = @RoleID";

            // RoleID is bound as a parameter. QuerySingle throws when no row or more than one row
            // matches, whereas GetAsync(int) returns null when nothing matches.
            return DapperIO.QuerySingle<Role>(this._connection, query, new { RoleID = RoleID }, this._transaction);
        }
    }
}
