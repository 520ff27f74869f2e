/*
 * Reads form codes and descriptions from one of two catalog databases, chosen on each call by a
 * flag; FormaAtencionIO only passes a connection and transaction to the IO base.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    internal class FormaAtencionIO : IO
    {
        public FormaAtencionIO(IDbConnection connection, IDbTransaction tran = null) : base(connection, tran)
        { }
    }

    public class FormaIO : IO
    {
        public FormaIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction)
        {

        }

        public async Task<IEnumerable<Forma>> GetAll(bool useCatalogMWAlfabeta = false)
        {

            // CODIGO is aliased to CD_FORMA so Dapper maps it onto the property of that name. The
            // FROM clause is appended below, and rows with a null code are dropped.
            var sqlSelect = @"SELECT [CODIGO] AS [CD_FORMA], [DESCRIPCION] ";

            if (useCatalogMWAlfabeta)
            {
                sqlSelect += "FROM [MW_Alfabeta].[dbo].[formas] ";
            }
            else
            {
                sqlSelect += "FROM [alfabeta].[dbo].[formas] ";
            }

            sqlSelect += "WHERE[CODIGO] is not null";

            return await _connection.QueryAsync<Forma>(sqlSelect, null, _transaction).ConfigureAwait(false);
        }
    }
}
