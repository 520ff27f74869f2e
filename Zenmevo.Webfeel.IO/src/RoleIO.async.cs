/*
 * Async reads and writes for Roles rows, plus updates and inserts of EntityRole rows through
 * DynamicRole. Every command uses the connection and optional transaction passed to the base IO
 * class. ConfigureAwait(false) keeps continuations off the caller's context. The write methods
 * return the object they were given, and the DynamicRole insert fills in its EntRoleID.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;


namespace Zenmevo.Webfeel.IO
{
    public partial class RoleIO : IO
    {
        public async Task<IEnumerable<Role>> GetAsync()
        {
            // RoleDesc is aliased to Description so that Dapper maps it onto the Role property of
            // that name. The synchronous Get uses the same column list.
            string query = "SELECT RoleID, RoleDesc Description, RoleSchema, RoleSchemaLoc, XmlData FROM Roles";

            return await DapperIO.QueryAsync<Role>(this._connection, query, transaction: this._transaction).ConfigureAwait(false); 
        }

        public async Task<Role> GetAsync(int roleId)
        {
            // The id is formatted into the SQL text instead of being bound as a parameter. The
            // result is null when no row matches, and QuerySingleOrDefaultAsync throws when more
            // than one row does.
            string query = $"SELECT RoleID, RoleDesc Description, RoleSchema, RoleSchemaLoc, XmlData FROM Roles WHERE RoleID = {roleId}";

            return await this._connection.QuerySingleOrDefaultAsync<Role>(query, transaction: this._transaction).ConfigureAwait(false);
        }

        public async Task<int> DeleteAsync(int roleID)
        {
            string query = $"DELETE FROM Roles WHERE RoleID = {roleID}";


            // The DELETE is sent through QueryAsync and its result is discarded, so the caller
            // gets back the id it passed whether or not a row was removed.
            await DapperIO.QueryAsync(this._connection, query, transaction: this._transaction).ConfigureAwait(false);
            return roleID;
        }

        public async Task<DynamicRole> UpdateAsync(DynamicRole rol)
        {
            if (rol == null)
            {
                throw new ArgumentNullException(nameof(rol));
            }

            // Dapper binds @ConsolidatedXML, @dateFrom, @dateTo and @EntRoleID from the members of
            // rol with the same names. EntityID, RoleID and Order keep their stored values.
            const string sqlUpdate = @"
UPDATE      EntityRole
SET         ConsolidatedXML = @ConsolidatedXML,
			dateFrom = @dateFrom,
			dateTo = @dateTo
WHERE       EntRoleID = @EntRoleID
";

			await _connection.ExecuteAsync(sqlUpdate, rol, _transaction).ConfigureAwait(false);

			return rol;
		}

        public async Task<Role> UpdateAsync(Role rol)
        {
            if (rol == null)
            {
                throw new ArgumentNullException(nameof(rol));
            }

            string query;
            // A null JSONData selects the statement that leaves the XmlData column as it is.
            // Otherwise XmlData is overwritten from rol.XmlData, even when that value is null.
            if (rol.JSONData == null)
            {
                query = @"
			UPDATE Roles
			SET         
			RoleDesc		= @Description,
			RoleSchema		= @RoleSchema,
			RoleSchemaLoc	= @RoleSchemaLoc
			WHERE RoleID	= @RoleID";
            }
            else
            {
                query = @"
			UPDATE Roles
			SET         
			RoleDesc		= @Description,
			RoleSchema		= @RoleSchema,
			RoleSchemaLoc	= @RoleSchemaLoc,
			XmlData			= @XmlData
			WHERE RoleID	= @RoleID";
            }


            await _connection.ExecuteAsync(query, rol, _transaction).ConfigureAwait(false);
            return rol;
        }

        public async Task<DynamicRole> InsertAsync(DynamicRole rol)
        {
            if (rol == null)
                throw new ArgumentNullException(nameof(rol));

            // The trailing SELECT returns the identity value that this INSERT created in the same
            // scope. It is cast to INT so that ExecuteScalarAsync<int> can read it as the new
            // EntRoleID.
            const string sql = @"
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
           ,@dateFrom
           ,@dateTo)

SELECT CAST(scope_identity() AS INT)
";

            rol.EntRoleID = await DapperIO.ExecuteScalarAsync<int>(this._connection, sql, rol, this._transaction).ConfigureAwait(false);
            return rol;
        }

        public async Task<Role> InsertAsync(Role rol)
        {
            if (rol == null)
                throw new ArgumentNullException(nameof(rol));

            // RoleID is written from the caller's object rather than generated, so it must be set
            // before the call.
            string sql = @"
			INSERT INTO [dbo].[Roles]
			   ([RoleID]
			   ,[RoleDesc]
			   ,[RoleSchema]
			   ,[RoleSchemaLoc]
			   ,[XmlData])
			VALUES
			  (@RoleID
			   ,@Description
			   ,@RoleSchema
			   ,@RoleSchemaLoc
			   ,@XmlData)";

            // The scalar result is ignored because this statement selects nothing back, so rol is
            // returned unchanged.
            await DapperIO.ExecuteScalarAsync<int>(this._connection, sql, rol, this._transaction).ConfigureAwait(false);

            return rol;
        }
    }
}
