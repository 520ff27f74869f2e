/*
 * Returns the Config text stored for one external service name; because of Single, the call throws
 * when no row or more than one row matches instead of returning null.
 */
using Dapper;
using System.Data;
using System.Linq;

namespace Zenmevo.Webfeel.IO
{
    public class ExternalConfigIO : IO
    {
        public ExternalConfigIO(IDbConnection connection, IDbTransaction tran = null) : base(connection, tran)
        { }
        public string Get(string ExternalService)
        {
            return _connection.Query<string>(
@"
SELECT 
	Config 
FROM 
	ExternalConfig 
WHERE 
	ExternalService = @ExternalService
", new { ExternalService }, _transaction).Single();
        }
    }
}
