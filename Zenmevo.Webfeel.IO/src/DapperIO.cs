/*
 * Wraps Dapper's SqlMapper calls as extension methods on IDbConnection, so every query in the IO
 * classes passes through one helper, Hacer. Each wrapper forwards its arguments unchanged inside a
 * lambda. Hacer runs the lambda, and when a DbException escapes it logs the error message, the SQL
 * text and the parameters serialized as JSON to a logger named SQL. It then rethrows, so the
 * caller still sees the failure. Sync, async, single-row, scalar, multi-map and multi-result forms
 * are all routed the same way.
 */
using Dapper;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO
{
    public static class DapperIO
    {
        /// <summary>
        /// Returns the number of rows affected, as reported by Dapper.
        /// </summary>
        public static int Execute(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            // Hacer receives the sql and param apart from the lambda, so it can log them on
            // failure.
            return Hacer((query, par) => SqlMapper.Execute(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        /// <summary>
        /// Returns the first column of the first row converted to T. RequestsIO relies on the async
        /// form to read scope_identity.
        /// </summary>
        public static T ExecuteScalar<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            return Hacer((query, par) => SqlMapper.ExecuteScalar<T>(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        public static Task<T> ExecuteScalarAsync<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = null, CommandType? commandType = null)
        {
            return Hacer((query, par) => SqlMapper.ExecuteScalarAsync<T>(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        /// <summary>
        /// With buffered false the rows are read lazily as the caller enumerates, so the connection
        /// stays busy until enumeration ends.
        /// </summary>
        public static IEnumerable<dynamic> Query(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, bool buffered = true, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.Query(cnn, query, par, transaction, buffered, commandTimeout, commandType), sql, param);
        }

        public static IEnumerable<T> Query<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, bool buffered = true, int? timeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.Query<T>(cnn, query, par, transaction, buffered, timeout, commandType), sql, param);
        }

        /// <summary>
        /// map receives one object per type for each row. splitOn names the column where the next
        /// type's columns begin, and it defaults to Id.
        /// </summary>
        public static IEnumerable<TReturn> Query<TFirst, TSecond, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.Query(cnn, query, map, par, transaction, buffered, splitOn, commandTimeout, commandType), sql, param);
        }

        public static IEnumerable<TReturn> Query<TFirst, TSecond, TThird, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TThird, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.Query(cnn, query, map, par, transaction, buffered, splitOn, commandTimeout, commandType), sql, param);
        }

        public static IEnumerable<TReturn> Query<TFirst, TSecond, TThird, TFourth, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TThird, TFourth, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.Query(cnn, query, map, par, transaction, buffered, splitOn, commandTimeout, commandType), sql, param);
        }

        public static Task<IEnumerable<dynamic>> QueryAsync(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QueryAsync<dynamic>(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        public static Task<IEnumerable<T>> QueryAsync<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QueryAsync<T>(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        /// <summary>
        /// CancellationRequestsIO passes CancellationRequestID as splitOn here, because its join
        /// returns two ID columns.
        /// </summary>
        public static Task<IEnumerable<TReturn>> QueryAsync<TFirst, TSecond, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QueryAsync(cnn, query, map, par, transaction, buffered, splitOn, commandTimeout, commandType), sql, param);
        }


        public static Task<IEnumerable<TReturn>> QueryAsync<TFirst, TSecond, TThird, TReturn>(this IDbConnection cnn, string sql, Func<TFirst, TSecond, TThird, TReturn> map, object param = null, IDbTransaction transaction = null, bool buffered = true, string splitOn = "Id", int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QueryAsync(cnn, query, map, par, transaction, buffered, splitOn, commandTimeout, commandType), sql, param);
        }

        /// <summary>
        /// The QuerySingle forms throw when the query yields zero rows or more than one.
        /// </summary>
        public static dynamic QuerySingle(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QuerySingle(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        public static T QuerySingle<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QuerySingle<T>(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        public static Task<T> QuerySingleAsync<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QuerySingleAsync<T>(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        /// <summary>
        /// Yields default(T), which is null for reference types, when no row comes back, but still
        /// throws on more than one row.
        /// </summary>
        public static Task<T> QuerySingleOrDefaultAsync<T>(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QuerySingleOrDefaultAsync<T>(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }

        /// <summary>
        /// The caller reads each result set from the returned GridReader in order and disposes of
        /// it when done.
        /// </summary>
        public static SqlMapper.GridReader QueryMultiple(this IDbConnection cnn, string sql, object param = null, IDbTransaction transaction = null, int? commandTimeout = default(int?), CommandType? commandType = default(CommandType?))
        {
            return Hacer((query, par) => SqlMapper.QueryMultiple(cnn, query, par, transaction, commandTimeout, commandType), sql, param);
        }


        /// <summary>
        /// Generic over the result type, so one catch serves every wrapper, Task results included.
        /// Only DbException is logged; other exceptions pass through untouched. The bare throw
        /// keeps the original stack trace, so logging never changes what the caller catches.
        /// </summary>
        private static T Hacer<T>(Func<string, object, T> delegado, string query, object par) 
        {
            try
            {             
                return delegado(query, par);
            }
            catch (DbException ex)
            {
                // Parameters are serialized as JSON so that anonymous objects and DTOs alike
                // appear readably in the log; a null param serializes as null.
                string parametros = JsonConvert.SerializeObject(par, Newtonsoft.Json.Formatting.None);

                // The logger is resolved under the name SQL, in the repository tied to the calling
                // assembly.
                ILog Log = LogManager.GetLogger(Assembly.GetCallingAssembly(), "SQL");
                Log.Error($"\n-------------- Error SQL ----------------\nError: {ex.Message}\n-----------------------------------------\nQuery:\n{query}\nParametros:\n{parametros}\n-----------------------------------------\n");

                throw;
            }
            
            
        }

    }
}
