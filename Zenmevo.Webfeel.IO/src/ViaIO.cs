/*
 * Lists vias codes and descriptions from the MW_Alfabeta or the alfabeta database, chosen by the
 * flag; CODIGO is aliased to CD_VIA so it maps onto Via, and rows with a null code are skipped.
 */
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class ViaIO : IO
    {
        public ViaIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {
        }

        public async Task<IEnumerable<Via>> GetAll(bool useCatalogMWAlfabeta = false)
        {
            string sql = @"SELECT [CODIGO] AS [CD_VIA] ,[DESCRIPCION] ";
            if (useCatalogMWAlfabeta)
            {
                sql += @"FROM [MW_Alfabeta].[dbo].[vias] ";
            }
            else
            {
                sql += @"FROM [alfabeta].[dbo].[vias] ";
            }
            sql += @"WHERE [CODIGO] is not null";

            return await DapperIO.QueryAsync<Via>(_connection, sql, null, _transaction).ConfigureAwait(false);
        }
    }
}
