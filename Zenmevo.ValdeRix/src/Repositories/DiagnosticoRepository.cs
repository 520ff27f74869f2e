/*
 * Delegates diagnosis queries and writes to a DiagnosticoIO created once on the context's
 * connection and transaction, so they all take part in the caller's transaction. Most methods are
 * asynchronous and return what the IO produces: the full list, the diagnoses linked to an act, a
 * paged text search, and a ranked list. InsertActDiagnostico is synchronous and links a key to an
 * act. UpdateRanking forwards a cancellation token along with the list.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.Webfeel.Models.Models;

namespace Zenmevo.ValdeRix.Repositories
{
    public class DiagnosticoRepository : ServiceWithDbContext
    {
        private readonly DiagnosticoIO _DiagnosticoIO;

        public DiagnosticoRepository(Services.DBContext dBContext) : base(dBContext)
        {
            _DiagnosticoIO = new DiagnosticoIO(dBContext.Connection, dBContext.Transaction);
        }

        public async Task<List<Diagnostico>> GetAll()
        {
            return await _DiagnosticoIO.GetAll();
        }

        /// <summary>
        /// The only synchronous call here; it blocks until DiagnosticoIO finishes the insert.
        /// </summary>
        public void InsertActDiagnostico(string actID, string clave)
        {
            _DiagnosticoIO.InsertActDiagnostico(actID, clave);
        }

        public async Task<IEnumerable<Diagnostico>> GetByAct(string actID)
        {
            return await _DiagnosticoIO.GetByAct(actID);
        }

        /// <summary>
        /// start and limit are passed to DiagnosticoIO unchanged to page the text search.
        /// </summary>
        public async Task<PagedList<Diagnostico>> Search(int start, int limit, string desc)
        {
            return await _DiagnosticoIO.Search(start, limit, desc);
        }

        /// <summary>
        /// desc, cant and meses go to DiagnosticoIO unchanged, so it decides how they limit and
        /// order the ranking.
        /// </summary>
        public async Task<List<Diagnostico>> GetRanked(string desc, int cant, int meses)
        {
            return await _DiagnosticoIO.GetRanked(desc, cant, meses);
        }

        /// <summary>
        /// The token is forwarded so that cancelling stops the ranking update inside DiagnosticoIO;
        /// the bool result is returned as the IO reports it.
        /// </summary>
        public async Task<bool> UpdateRanking(List<Diagnostico> diagnosticos, CancellationToken cancellationToken)
        {
            return await _DiagnosticoIO.UpdateRanking(diagnosticos, cancellationToken);
        }
    }
}
