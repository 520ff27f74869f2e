/*
 * Inserts rows into the Indicaciones table and reads them back one page at a time, keyed by
 * Cod_Item.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class IndicacionIO : IO
    {
        public IndicacionIO(IDbConnection connection, IDbTransaction transaction = null)
                           : base(connection, transaction) { }

        public async Task<Indicacion> Insert(Indicacion indicacion)
        {
            if (indicacion == null)
            {
                throw new ArgumentNullException("indicacion");
            }

            // Each new row gets a NULL Orden and an id_administration of 0. The object is returned
            // as passed in, with nothing read back from the database.
            const string sqlQuery = "INSERT INTO Indicaciones (Cod_Item, Descripcion, Orden, id_administration) VALUES (@Cod_Item, @Descripcion, NULL, 0)";

            await _connection.ExecuteAsync(sqlQuery, indicacion, _transaction).ConfigureAwait(false);

            return indicacion;
        }

        public async Task<PagedList<Indicacion>> GetAll(int start, int limit, string coditem, string desc = null)
        {
            // start is a 1-based page number, not a row offset: start 3 with limit 10 skips 20
            // rows and returns rows 21 to 30. Both are put into the text as integers, while
            // CodItem and desc are sent as parameters, and a null for either skips that filter.
            string Paging = $@"
SELECT 
	Cod_Item,
	Descripcion,
	Total = COUNT(*) OVER()
FROM 
	Indicaciones
WHERE
(
    @CodItem IS NULL OR
	Cod_Item = @CodItem
) AND
(
    @desc IS NULL OR
    Descripcion LIKE '%' + @desc + '%'
)
ORDER BY
	Orden
OFFSET (({start} - 1) * {limit}) ROWS FETCH NEXT {limit} ROWS ONLY
";
            int total = 0;
            // Every row carries the same Total from COUNT(*) OVER(), which Dapper splits off as an
            // int. With no rows the callback never runs and Total stays 0.
            var resp = await _connection.QueryAsync<Indicacion, int, Indicacion>(Paging, (_i, _t) =>
            {
                total = _t;
                return _i;
            }, new { CodItem = coditem, desc }, _transaction, true, "Total").ConfigureAwait(false);

            return new PagedList<Indicacion>
            {
                Items = resp.ToList(),
                Total = total
            };
        }
    }
}
