/*
 * Looks up a configuration string for a named external service, creating a fresh ExternalConfigIO
 * on the context's current connection and transaction for each call.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ExternalConfigRepository : ServiceWithDbContext
    {
        public ExternalConfigRepository(DBContext dBContext) : base(dBContext)
        {
        }

        public string Get(string externalService) =>
			new ExternalConfigIO(_dbContext.Connection, _dbContext.Transaction).Get(externalService);
	}
}
