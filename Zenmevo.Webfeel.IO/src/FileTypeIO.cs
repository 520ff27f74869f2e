/*
 * Lists the file types still in force, meaning those whose DateTo is empty or not yet past the
 * database server's current time, and returns them as a materialized list.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class FileTypeIO : IO
    {
        /// <summary>
        /// Unlike most IO classes here, the transaction has no default value, so callers must pass
        /// one even when it is null.
        /// </summary>
        public FileTypeIO(IDbConnection connection, IDbTransaction transaction)
            : base(connection, transaction) { }


        /// <summary>
        /// Devuelve todos los FileType activos
        /// </summary>
        /// <returns></returns>
        public async Task<List<FileType>> GetAll()
        {
            const string getSql =
                @"
                            SELECT [Id]
                              ,[Description]
                              ,[DateFrom]
                              ,[DateTo]
                            FROM [FileTypes]
                            WHERE ([DateTo] IS NULL OR [DateTo] >= GETDATE())";

            var response = await _connection.QueryAsync<FileType>(getSql, null, _transaction).ConfigureAwait(false);
            return response.ToList();
        }
    }
}
