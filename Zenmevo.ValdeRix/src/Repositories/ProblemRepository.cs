/*
 * Problems are read, inserted, and linked to or unlinked from acts through a ProblemIO. The
 * ProblemIO uses the connection and transaction of the base class's context. Each method checks
 * its arguments and then awaits the matching ProblemIO call.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;
using System;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ProblemRepository : ServiceWithDbContext
    {
        ProblemIO ProblemIO;
        
        public ProblemRepository(DBContext dBContext) : base(dBContext)
        {
            ProblemIO = new ProblemIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public async Task<Problem> Get(string EntityID)
        {
            // A null EntityID returns null without a query; an empty string is still passed on.
            if (EntityID == null) return null;
            return await ProblemIO.Get(EntityID).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Problem>> GetAll(int paciente)
        {
            return await ProblemIO.GetAll(paciente).ConfigureAwait(false);
        }

        /// <summary>
        /// user is optional and is handed to ProblemIO.Insert as given.
        /// </summary>
        public async Task<Problem> Insert(Problem problem, string user = null)
        {
            if (problem == null) throw new ArgumentNullException(nameof(problem));
            return await ProblemIO.Insert(problem, user).ConfigureAwait(false);
        }

        public async Task InsertActProblem(string ProblemEntityID, string ActID)
        {
            // Both ids are required. A null or an empty string throws ArgumentNullException before
            // any IO runs.
            if (string.IsNullOrEmpty(ProblemEntityID)) throw new ArgumentNullException(nameof(ProblemEntityID));
            if (string.IsNullOrEmpty(ActID)) throw new ArgumentNullException(nameof(ActID));
            // ProblemIO takes the act id first, the reverse of this method's parameter order.
            await ProblemIO.InsertActProblem(ActID, ProblemEntityID).ConfigureAwait(false);
        }
        
        public async Task<IEnumerable<Problem>> GetByAct(string ActID)
        {
            if (string.IsNullOrEmpty(ActID)) throw new ArgumentNullException(nameof(ActID));
            return await ProblemIO.GetByAct(ActID).ConfigureAwait(false);
        }

        /// <summary>
        /// Callable only within the assembly. A null or empty act id throws before ProblemIO is
        /// called.
        /// </summary>
        internal async Task DeleteActProblem(string actID)
        {
            if (string.IsNullOrEmpty(actID)) throw new ArgumentNullException(nameof(actID));
            await ProblemIO.DeleteActProblem(actID).ConfigureAwait(false);
        }
    }
}
