/*
 * Abstract base for adapters that return the full Cobertura list for given ExternalParameters. The
 * constructor stores the DBContext for subclasses in the read-only WebfeelDBContext property.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class CoberturasExternalServices
    {
        public abstract List<Cobertura> GetAll(ExternalParameters parameters);

        protected DBContext WebfeelDBContext { get; }

        public CoberturasExternalServices(DBContext webfeelDBContext)
        {
            WebfeelDBContext = webfeelDBContext;
        }
    }
}
