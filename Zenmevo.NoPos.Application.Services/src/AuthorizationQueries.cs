/*
 * Fetches request records that match the given criteria and returns them with the latest response
 * first. Each call creates its own connection from the factory and disposes it when the query
 * finishes.
 */
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.ValdeRix;
using NoPos.IO.Methods;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.NoPos.Application.Services
{
    public class AuthorizationQueries
    {
        private readonly IDbConnectionFactory dbConnectionFactory;

        public AuthorizationQueries(IDbConnectionFactory dbConnectionFactory)
        {
            this.dbConnectionFactory = dbConnectionFactory;
        }

        public async Task<IEnumerable<RequestView>> Query(QueryCriteria criteria)
        {
            if (criteria == null) throw new ArgumentNullException(nameof(criteria));

            using (IDbConnection conn = this.dbConnectionFactory.CreateConnection())
            {
                // Awaiting inside the using block keeps the connection alive until the query task
                // completes. The ordering by ResponseDateTime is then applied to that result.
                return (await new RequestsQueryIO(conn, null).Query(criteria).ConfigureAwait(false))
                        .OrderByDescending(r => r.ResponseDateTime);
            }
        }
    }
}
