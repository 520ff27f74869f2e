/*
 * Contract for getting an IDbConnection; the SQL Server implementation returns a new one on every
 * call.
 */
using System.Data;

namespace Backoffice.Infrastructure.Data;

public interface IDbConnectionFactory
{
    IDbConnection CreateConnection();
}
