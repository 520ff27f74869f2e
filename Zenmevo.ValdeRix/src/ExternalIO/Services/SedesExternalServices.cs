/*
 * Abstract base for adapters that list enabled Sede records, optionally limited to a set of
 * company IDs. It builds on ServiceWithDbContext.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class SedesExternalServices : ServiceWithDbContext
    {
        protected DBContext webfeelDbContext;
        public SedesExternalServices(DBContext webfeelDbContext) : base(webfeelDbContext)
        {
            // Copies the base class's _dbContext after the base constructor has set it, so both
            // names refer to the same context.
            this.webfeelDbContext = _dbContext;
        }
        public abstract IEnumerable<Sede> GetSedesHabilitadas(IEnumerable<string> empresas = null);
    }
}
