/*
 * Links Act records to a numeric appointment id through the CitaActos table. GetActsAsync lists
 * the linked acts, newest ActDateFrom first and optionally limited to one act type, and
 * InsertAsync adds one link row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO.Turnos
{
    public class CitaActosIO : IO
    {
        public CitaActosIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction)
        {
        }

        public async Task<IEnumerable<Act>> GetActsAsync(int citaID, int? actTypeId = null, bool useCollate = false)
        {
            // With useCollate, only the Act side is converted to Latin1_General_CI_AI, so IDs that
            // differ in case or accents still match. Without it, the columns' own collations
            // decide the comparison.
            var joinCondition = useCollate
                ? "[Act].[ActID] COLLATE Latin1_General_CI_AI = [CitaActos].[ActID]"
                : "[Act].[ActID] = [CitaActos].[ActID]";

            // citaID and actTypeId are integers written straight into the SQL text, which is why
            // the query runs with null parameters.
            var sql = $@"
SELECT 
[Act].[ActID]
,[Act].[ActConsolidatedXML]
,[Act].[ActDateFrom]
,[Act].[ActDateTo]
,[Act].[ActMood]
,[Act].[ActTypeID]
,[Act].[XSDPath]
,[Act].[ExternalAct]
,[Act].[CreationDT]
,[Act].[LastUpdateDT]
,[Act].[TXTData]
,[Act].[XMLData]
,[Act].[ActSequenceID]

FROM [dbo].[CitaActos]
INNER JOIN [dbo].[Act]
ON {joinCondition}
WHERE [CitaActos].[CitaId] = {citaID}
";

            // This is appended before ORDER BY so that it extends the WHERE clause.
            if (actTypeId.HasValue)
            {
                sql += $@"
AND [Act].[ActTypeID] = {actTypeId}
";
            }

            sql += @"
ORDER BY [Act].[ActDateFrom] DESC
";

            return await DapperIO.QueryAsync<Act>(_connection
                                        , sql
                                        , null
                                        , _transaction).ConfigureAwait(false);
        }

        public async Task InsertAsync(int citaID, string actID, string relationType)
        {
            var sql = @"
				INSERT INTO [dbo].[CitaActos]
				([CitaId]
				,[ActID]
				,[RelationType])
				VALUES
				(@citaID
				,@actID
				,@relationType)
				";

            await _connection.ExecuteAsync(
                                        sql
                                        , new
                                        {
                                            citaID,
                                            actID,
                                            relationType
                                        }
                                        , _transaction).ConfigureAwait(false);
        }
    }
}
