/*
 * Reads rows of the Indicaciones table, either all of them, one by ID or those for one
 * PrestacionID, using the same column list each time.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public class IndicacionesIO : IO
    {
        public IndicacionesIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        public async Task<IEnumerable<Indicaciones>> GetAll()
        {
            // PrestacionID is converted to a 36-character string so it comes back as text. The
            // same conversion is repeated in each query of this class.
            const string sql = @"
SELECT [IndicacionID]
      ,[Texto]
      ,[UrlTexto]
      ,[EspecialidadID]
	  ,CONVERT(varchar(36), PrestacionID) as PrestacionID
  FROM [dbo].[Indicaciones]
";
            return await _connection.QueryAsync<Indicaciones>(sql, null, _transaction).ConfigureAwait(false);
        }

        public async Task<Indicaciones> Get(int IndicacionID)
        {
            const string sql = @"
SELECT [IndicacionID]
      ,[Texto]
      ,[UrlTexto]
      ,[EspecialidadID]
      ,CONVERT(varchar(36), PrestacionID) as PrestacionID
FROM [dbo].[Indicaciones]
WHERE IndicacionID = @IndicacionID
";
            // First throws InvalidOperationException when no row has the given ID, instead of
            // returning null.
            return (await _connection.QueryAsync<Indicaciones>(sql, new { IndicacionID }, _transaction).ConfigureAwait(false)).First();
        }

        public async Task<IEnumerable<Indicaciones>> GetByPrestacion(string PrestacionID)
        {
            const string sql = @"
SELECT [IndicacionID]
      ,[Texto]
      ,[UrlTexto]
      ,[EspecialidadID]
      ,CONVERT(varchar(36), PrestacionID) as PrestacionID
  FROM [dbo].[Indicaciones]
WHERE PrestacionID = @PrestacionID
";
            // An unknown PrestacionID gives an empty sequence rather than an error.
            return await _connection.QueryAsync<Indicaciones>(sql, new { PrestacionID }, _transaction).ConfigureAwait(false);
        }
    }
}
