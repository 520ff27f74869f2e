/*
 * Abstract base for adapters that list Especialidad records. It only stores the given DBContext in
 * a protected field for subclasses to query.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class EspecialidadExternalServices
    {
        protected DBContext webfeelDbContext;
        public EspecialidadExternalServices(DBContext webfeelDbContext)
        {
            this.webfeelDbContext = webfeelDbContext;
        }

        public abstract IEnumerable<Especialidad> GetEspecialidades();
    }
}
