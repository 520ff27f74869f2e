/*
 * ProblemCatalog entries are read through a ProblemCatalogIO built over the connection and
 * transaction of the context held by the base class. Each method awaits the matching IO query. The
 * three paged reads take a start offset, a page size and an optional description filter, and
 * return the IO's PagedList as is.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models.General;
using System;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ProblemCatalogRepository : ServiceWithDbContext
    {
        ProblemCatalogIO ProblemCatalogIO;

        public ProblemCatalogRepository(DBContext dBContext) : base(dBContext)
        {
            ProblemCatalogIO = new ProblemCatalogIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public async Task<IEnumerable<ProblemCatalog>> Get(IEnumerable<string> claves)
        {
            // A null key list returns null, not an empty sequence, and no query is run.
            if (claves == null) return null;
            return await ProblemCatalogIO.Get(claves).ConfigureAwait(false);
        }

        public async Task<PagedList<ProblemCatalog>> GetAll(int start, int limit, string desc = null)
        {
            return await ProblemCatalogIO.GetAll(start, limit, desc).ConfigureAwait(false);
        }

        public async Task<PagedList<ProblemCatalog>> GetAllGIC(int start, int limit, string desc = null)
        {
            return await ProblemCatalogIO.GetAllGIC(start, limit, desc).ConfigureAwait(false);
        }

        public async Task<PagedList<ProblemCatalog>> GetAllGICUnified(int start, int limit, string desc = null)
        {
            return await ProblemCatalogIO.GetAllGICUnified(start, limit, desc).ConfigureAwait(false);
        }
    }
}
