/*
 * Declares a contract for opening database connections, either parameterless or from a supplied
 * connection string.
 */
using System.Data;

namespace Zenmevo.ValdeRix
{
	public interface IDbConnectionFactory
	{
		IDbConnection CreateConnection();
		IDbConnection CreateConnection(string connectionString);
	}
}
