/*
 * Finds the newest log entry whose Message contains a sequence number, takes its TransactionId,
 * and returns only the first and last entries of that transaction by Date. The connection and
 * optional transaction come from the IO base class, and the query runs through DapperIO.
 */
using Dapper;
using Zenmevo.Webfeel.Models.Models;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public class Log4NetIO : IO
    {
        public Log4NetIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }

        public IEnumerable<Log4NetItem> GetByNroSecuencia(string nroSecuencia, string appName = "FacturaElectronicaAPI")
        {
            // Wrapping the value in % lets LIKE match it anywhere in Message. A % or _ inside
            // nroSecuencia also acts as a wildcard.
            string searchPattern = $"%{nroSecuencia}%";
            // The inner TOP 1 ordered by Id DESC picks the newest matching entry. When nothing
            // matches, it yields NULL, the equality fails and the result is empty. A transaction
            // with one entry has RowAsc and RowDesc both 1 on that row, so the row is returned
            // once. Rows that tie on Date are numbered in no fixed order.
            string sql = @"
            WITH LogsFiltrados AS (
                SELECT
                    Id,
                    Date,
                    Message,
                    Exception,
                    TransactionId,
                    ROW_NUMBER() OVER (PARTITION BY TransactionId ORDER BY Date ASC) AS RowAsc,
                    ROW_NUMBER() OVER (PARTITION BY TransactionId ORDER BY Date DESC) AS RowDesc
                FROM Log4Net.dbo.Log4NetLog WITH (NOLOCK)
                WHERE AppName = @appName
                AND TransactionId = (
                    SELECT TOP 1 TransactionId
                    FROM Log4Net.dbo.Log4NetLog WITH (NOLOCK)
                    WHERE AppName = @appName
                    AND Message LIKE @nroSecuencia
                    ORDER BY Id DESC
                )
            )
            SELECT
                Id,
                Date,
                Message,
                Exception,
                TransactionId
            FROM LogsFiltrados
            WHERE RowAsc = 1 OR RowDesc = 1
            ORDER BY TransactionId, Date;";

            return DapperIO.Query<Log4NetItem>(_connection, sql, new { nroSecuencia = searchPattern, appName }, _transaction);
        }
    }
}
