/*
 * Stores and searches relations between events and external identifiers through one
 * EventExternalRelationIO. That IO is built in the constructor from the context's connection and
 * transaction as they are at that moment.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EventExternalRelationRepository : ServiceWithDbContext
    {
        private EventExternalRelationIO _eventExternalRelationIO;
        public EventExternalRelationRepository(DBContext dBContext) : base(dBContext)
        {

            _eventExternalRelationIO = new EventExternalRelationIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public EventExternalRelation Insert(EventExternalRelation eventExternalRelation)
        {
            return _eventExternalRelationIO.Insert(eventExternalRelation);
        }

        /// <summary>
        /// Only eventId is required. The description and external ID filters default to null and
        /// are passed to the IO search as is.
        /// </summary>
        public async Task<List<EventExternalRelation>> SearchAsync(string eventId, string eventRelationDescription = null, string externalId = null)
        {
            return await _eventExternalRelationIO.SearchAsync(eventId, eventRelationDescription, externalId);
        }
    }
}
