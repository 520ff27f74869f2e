/*
 * Links Act records to an attention identifier string through the CitaActosIDAtencion table. One
 * method lists the linked acts, newest ActDateFrom first and optionally limited to one act type,
 * and the other adds a link row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO.Turnos
{
    public class CitaActosIDAtencion : IO
    {
        public CitaActosIDAtencion(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction)
        {
        }

        public async Task<IEnumerable<Act>> GetActsAsyncByIDAtencion(string IDAtencion, int? actTypeId = null)
        {
            // ActID is compared under SQL_Latin1_General_CP1_CI_AS on both sides, so the join
            // ignores case and works even when the two columns are declared with different
            // collations.
            var sql = @"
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

FROM [dbo].[CitaActosIDAtencion] as CAA 
 JOIN [dbo].[Act] as ACT
ON
ACT.[ActID] collate SQL_Latin1_General_CP1_CI_AS 
=
CAA.[ActID] collate SQL_Latin1_General_CP1_CI_AS
WHERE CAA.[IDAtencion] = @IDAtencion
";

            // The type filter has to be appended before ORDER BY so that it extends the WHERE
            // clause. actTypeId is written into the SQL text as a number, while IDAtencion is sent
            // as a parameter.
            if (actTypeId.HasValue)
            {
                sql += $@"
AND ACT.[ActTypeID] = {actTypeId}
";
            }

            sql += @"
ORDER BY ACT.[ActDateFrom] DESC
";

            return await DapperIO.QueryAsync<Act>(_connection
                                        , sql
                                        , new { IDAtencion }
                                        , _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// No check for an existing link is made, so repeating a call adds another row unless the
        /// table rejects it.
        /// </summary>
        public async Task InsertAsyncIDAtencion(string IDAtencion, string actID, string relationType)
        {
            var sql = @"
				INSERT INTO [dbo].[CitaActosIDAtencion]
				([IDAtencion]
				,[ActID]
				,[RelationType])
				VALUES
				(@IDAtencion
				,@actID
				,@relationType)
				";

            await _connection.ExecuteAsync(
                                        sql
                                        , new
                                        {
                                            IDAtencion,
                                            actID,
                                            relationType
                                        }
                                        , _transaction).ConfigureAwait(false);
        }
    }
}
