/*
 * Counts the INFORMATION_SCHEMA.TABLES entries with the given schema and name, so a result of 0
 * means the table is absent.
 */
using System.Data;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO.Infrastructure
{
    public class TableIO : IO
    {
        public TableIO(IDbConnection connection, IDbTransaction transaction)
            : base(connection, transaction)
        { }

        public int GetTable(string tableName, string tableSchema = "dbo")
        {
            string consulta =
@"
SELECT count(*)
FROM INFORMATION_SCHEMA.TABLES 
WHERE TABLE_SCHEMA = @tableSchema AND  TABLE_NAME = @tableName
";
            // COUNT always returns exactly one row, which QuerySingle requires.
            return DapperIO.QuerySingle<int>(_connection, consulta, new { tableName, tableSchema }, _transaction);
        }
    }
}
