/*
 * Builds a new, unopened SqlConnection from a fixed connection string on every call, so the caller
 * opens it and disposes of it.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace Backoffice.Infrastructure.Data;

internal sealed class SqlConnectionFactory : IDbConnectionFactory
{
    private readonly string _connectionString;

    public SqlConnectionFactory(string connectionString)
    {
        _connectionString = connectionString;
    }

    public IDbConnection CreateConnection()
        => new SqlConnection(_connectionString);
}
