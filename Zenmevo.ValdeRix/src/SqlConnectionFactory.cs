/*
 * Creates SqlConnection objects, either from the connection string given at construction or from
 * one passed per call; SqlConnection's constructor does not open the connection, so callers open
 * and dispose it.
 */
using System.Data;
using System.Data.SqlClient;

namespace Zenmevo.ValdeRix
{
    public class SqlConnectionFactory : IDbConnectionFactory
    {
        private readonly string _connectionString;

        public SqlConnectionFactory(string connectionString)
        {
            _connectionString = connectionString;
        }

        public IDbConnection CreateConnection()
        {
            return new SqlConnection(_connectionString);
        }

        /// <summary>
        /// Ignores the stored connection string and uses only the argument.
        /// </summary>
        public IDbConnection CreateConnection(string connectionString)
        {
            return new SqlConnection(connectionString);
        }
    }
}
