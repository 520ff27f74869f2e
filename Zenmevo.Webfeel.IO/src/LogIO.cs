/*
 * Reads and writes rows of the TurnosLog table through DapperIO, using the connection and optional
 * transaction held by the IO base class.
 */
using Dapper;
using Zenmevo.Webfeel.Models.Models;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public class LogIO : IO
    {
        public LogIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        public LogItem Get(int ID)
        {
            string sql = "SELECT * FROM TurnosLog WHERE ID = @ID";

            return DapperIO.QuerySingle<LogItem>(_connection, sql, new { ID }, _transaction);
        }

        /// <summary>
        /// Saves a LogItem and returns its ID. An ID above zero updates only Success on the
        /// existing row and echoes that ID back. Zero or a negative ID inserts every other column
        /// and returns the new identity read by scope_identity().
        /// </summary>
        public int Set(LogItem logItem)
        {
            string sql;

            if (logItem.ID > 0)
            { //update
                sql = @"
UPDATE [dbo].[TurnosLog]
   SET [Success] = @Success
 WHERE ID = @ID

SELECT @ID
";
            }
            else
            {
                sql = @"
INSERT INTO [dbo].[TurnosLog]
           ([Timestamp]
           ,[Usuario]
           ,[Tipo]
           ,[IntID]
           ,[StringID]
           ,[Operacion]
           ,[XMLData]
           ,[Data]
           ,[Success])
     VALUES
           (@Timestamp
           ,@Usuario
           ,@Tipo
           ,@IntID
           ,@StringID
           ,@Operacion
           ,@XMLData
           ,@Data
           ,@Success)


SELECT scope_identity()
";
            }

            return DapperIO.QuerySingle<int>(_connection, sql, logItem, _transaction);
        }
    }
}
