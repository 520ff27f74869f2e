/*
 * Reads problem catalog entries into ProblemCatalog objects from three tables with the same
 * layout: t10, t10GIC and t10GICUnified. Every query keeps only rows whose clave starts with
 * CATEGORIA or whose espadre is 0, and trims spaces from codigo and descrip. The three paged
 * methods share one pattern: an optional substring search on descrip or codigo, ordering by clave,
 * and a window count on each row. That way one round trip yields both the page and the total.
 */
namespace Zenmevo.Webfeel.IO {
	using System;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.SqlClient;
	using System.Linq;
	using System.Threading.Tasks;
	using Dapper;
	using Zenmevo.Webfeel.Models;
	using Zenmevo.Webfeel.Models.General;
	public class ProblemCatalogIO : IO   {
		public ProblemCatalogIO(IDbConnection connection, IDbTransaction transaction = null)
			: base(connection, transaction) {
		}

		/// <summary>
		/// start is a 1-based page number, so start = 2 with limit = 25 skips 25 rows and returns
		/// the next 25. A null descrip makes the search condition true for every row; otherwise a
		/// row matches when descrip or codigo contains the text.
		/// </summary>
		public async Task<PagedList<ProblemCatalog>> GetAll(int start, int limit, string descrip = null) {
			var query = string.Format(@"
SELECT
	clave, 
	RTRIM(LTRIM(codigo)) AS codigo, 
	RTRIM(LTRIM(descrip)) AS descrip,
	Notas,
	Total = COUNT(*) OVER()
FROM
	t10
WHERE
	(
			clave LIKE 'CATEGORIA%'
		OR
			espadre = 0
	) 
AND
	(
			@descrip IS NULL
		OR
			descrip LIKE '%' + @descrip + '%'
		OR
			codigo LIKE '%' + @descrip + '%'
	)
ORDER BY
	clave
OFFSET (({0} - 1) * {1}) ROWS FETCH NEXT {2} ROWS ONLY
",
			start,
			limit,
			limit);
			// COUNT(*) OVER() is taken before paging, so each row carries the number of all
			// matches. The split lambda copies it into total, which stays 0 when the page is
			// empty.
			var total = 0;
			var result = await DapperIO.QueryAsync<ProblemCatalog, int, ProblemCatalog>(_connection, query, (_pc, _t) => { total = _t; return _pc; }, new { descrip }, _transaction, splitOn: "Total").ConfigureAwait(false);
			return new PagedList<ProblemCatalog>(){
				Items = result.ToList(),
				Total = total
			};
		}

		/// <summary>
		/// Returns the entries whose trimmed clave is in the given collection, bound as a list for
		/// the IN clause. No paging or ordering is applied.
		/// </summary>
		public async Task<IEnumerable<ProblemCatalog>> Get(IEnumerable<string> claves = null) {
			var fullQuery = @"
SELECT
	clave, 
	RTRIM(LTRIM(codigo)) AS codigo, 
	RTRIM(LTRIM(descrip)) AS descrip,
	Notas
FROM
	t10
WHERE
	(
			clave LIKE 'CATEGORIA%'
		OR
			espadre = 0
	) 
AND 
	RTRIM(LTRIM(clave)) IN @claves";

			return await DapperIO.QueryAsync<ProblemCatalog>(_connection, fullQuery,new { claves }, _transaction).ConfigureAwait(false);
		}

        /// <summary>
        /// Same query, search and paging as GetAll, run against t10GIC.
        /// </summary>
        public async Task<PagedList<ProblemCatalog>> GetAllGIC(int start, int limit, string descrip = null)
        {
            var query = string.Format(@"
SELECT
	clave, 
	RTRIM(LTRIM(codigo)) AS codigo, 
	RTRIM(LTRIM(descrip)) AS descrip,
	Notas,
	Total = COUNT(*) OVER()
FROM
	t10GIC
WHERE
	(
			clave LIKE 'CATEGORIA%'
		OR
			espadre = 0
	) 
AND
	(
			@descrip IS NULL
		OR
			descrip LIKE '%' + @descrip + '%'
		OR
			codigo LIKE '%' + @descrip + '%'
	)
ORDER BY
	clave
OFFSET (({0} - 1) * {1}) ROWS FETCH NEXT {2} ROWS ONLY
",
                start,
                limit,
                limit);
            var total = 0;
            var result = await DapperIO.QueryAsync<ProblemCatalog, int, ProblemCatalog>(_connection, query, (_pc, _t) => { total = _t; return _pc; }, new { descrip }, _transaction, splitOn: "Total").ConfigureAwait(false);
            return new PagedList<ProblemCatalog>()
            {
                Items = result.ToList(),
                Total = total
            };
        }
        /// <summary>
        /// Looks up a t10GIC entry by trimmed clave. A null clave makes the key condition true for
        /// every row, so the result set becomes every row that passes the CATEGORIA/espadre filter.
        /// </summary>
        public async Task<ProblemCatalog> GetGIC(string clave = null)
        {
            var fullQuery = @"
SELECT
	clave, 
	RTRIM(LTRIM(codigo)) AS codigo, 
	RTRIM(LTRIM(descrip)) AS descrip,
	Notas
FROM
	t10GIC
WHERE
	(
			clave LIKE 'CATEGORIA%'
		OR
			espadre = 0
	) 
AND 
	(
			@clave IS NULL 
		OR
			RTRIM(LTRIM(clave)) = @clave
	)";

            return await DapperIO.QuerySingleAsync<ProblemCatalog>(_connection, fullQuery, new { clave }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Same query, search and paging as GetAll, run against t10GICUnified.
        /// </summary>
        public async Task<PagedList<ProblemCatalog>> GetAllGICUnified(int start, int limit, string descrip = null)
        {
            var query = string.Format(@"
				SELECT
					clave, 
					RTRIM(LTRIM(codigo)) AS codigo, 
					RTRIM(LTRIM(descrip)) AS descrip,
					Notas,
					Total = COUNT(*) OVER()
				FROM
					t10GICUnified
				WHERE
					(
							clave LIKE 'CATEGORIA%'
						OR
							espadre = 0
					) 
				AND
					(
							@descrip IS NULL
						OR
							descrip LIKE '%' + @descrip + '%'
						OR
							codigo LIKE '%' + @descrip + '%'
					)
				ORDER BY
					clave
				OFFSET (({0} - 1) * {1}) ROWS FETCH NEXT {2} ROWS ONLY
				",
                start,
                limit,
                limit);
            var total = 0;
            var result = await DapperIO.QueryAsync<ProblemCatalog, int, ProblemCatalog>(_connection, query, (_pc, _t) => { total = _t; return _pc; }, new { descrip }, _transaction, splitOn: "Total").ConfigureAwait(false);
            return new PagedList<ProblemCatalog>()
            {
                Items = result.ToList(),
                Total = total
            };
        }
    }
}
