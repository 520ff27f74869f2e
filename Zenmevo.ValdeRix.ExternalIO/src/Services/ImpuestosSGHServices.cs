/*
 * GetTaxes opens the base SGHDBContex connection and hands it to ImpuestosSGHIO along with the
 * criteria cast to CriteriosBusquedaTaxesSGH. Any other criteria type throws InvalidCastException.
 * The using block disposes the connection once the list is returned.
 */
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models.Models;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    class ImpuestosSGHServices: ImpuestosExternalServices
    {
      public ImpuestosSGHServices(DBContext SGHDBContex): base(SGHDBContex)
        {
        }


        public override List<Impuesto> GetTaxes(ICriteriosBusquedaTaxes CriteriosBusqueda)
        {

            using (IDbConnection cnx = base.SGHDBContex.Connection)
            {

                ImpuestosSGHIO impuestosSGHIO = new ImpuestosSGHIO(cnx);
                return impuestosSGHIO.GetTaxes((CriteriosBusquedaTaxesSGH)CriteriosBusqueda);


            }

        }
    }
}
