/*
 * Looks up one ResourceAttribute row by its Attribute value and returns the first match, or null
 * when none exists; the database prefix of the table is chosen from the connection string.
 */
using Dapper;
using Zenmevo.Webfeel.Models.Entities;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace Zenmevo.Webfeel.IO
{
    public class ResourceAttributeIO : IO
    {

        public ResourceAttributeIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }


        public ResourceAttribute GetByAttributeAsync(string attribute)
        {
            // This takes the text after '=' in the first ';'-separated part of the connection
            // string, so "A=b;C=d" gives "b". If that text equals the fixed server name, no prefix
            // is used; otherwise "[VGIC]." goes before the table name. If the first part has no
            // '=', indexing [1] throws.
            string dbName = _connection.ConnectionString.Split(';')[0].Split('=')[1] == "sched-db.example" ? "" : "[VGIC].";
                var sql = $@"
                SELECT * 
                FROM {dbName}[scheduleBase].[dbo].[ResourceAttribute]
                WHERE [Attribute] = @Attribute";
            return DapperIO.Query<ResourceAttribute>(_connection, sql, new { Attribute = attribute }, _transaction).FirstOrDefault();
        }
    }
}
