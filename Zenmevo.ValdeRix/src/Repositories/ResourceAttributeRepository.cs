/*
 * Looks up the resource attribute stored under the key "ExternalID" through ResourceAttributeIO,
 * using the DBContext's connection and transaction.
 */
namespace Zenmevo.ValdeRix.Repositories
{
	using System.Collections.Generic;

	using Zenmevo.ValdeRix.Services;
	using Zenmevo.Webfeel.IO;
	using Zenmevo.Webfeel.Models.Entities;

	public class ResourceAttributeRepository : ServiceWithDbContext
	{
		public ResourceAttributeRepository(DBContext dBContext)
			: base(dBContext)
		{
		}

		public IEnumerable<ResourceAttribute> GetResourceAttributesAsync()
		{
			ResourceAttributeIO resourceAttributeIo = new ResourceAttributeIO(this._dbContext.Connection, this._dbContext.Transaction);

			var externalIDResourceAttribute = resourceAttributeIo.GetByAttributeAsync("ExternalID");

			List<ResourceAttribute> result = new List<ResourceAttribute>();
			// The list always holds exactly one entry: the lookup's result, added as it is with no
			// null check.
			result.Add(externalIDResourceAttribute);

			return result;
		}
	}
}
