/*
 * Abstract base for tax lookups. Subclasses return the Impuesto list matching an
 * ICriteriosBusquedaTaxes, using the DBContext kept in the read-only SGHDBContex property.
 */
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models.Models;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class ImpuestosExternalServices
    {
        protected DBContext SGHDBContex { get; }
        public ImpuestosExternalServices(DBContext sghDBContex)
        {
            this.SGHDBContex = sghDBContex;
        }
        public abstract List<Impuesto> GetTaxes(ICriteriosBusquedaTaxes CriteriosBusqueda);
    }
}
