/*
 * Works out what a service (prestación) costs, either from a plan's price list with an optional
 * copay percentage or directly from a named price list. Each public method first resolves the plan
 * or service through its repository. Any lookup failure becomes a BusinessException with a Spanish
 * message. The resolved EntityIDs are then passed to ListaPreciosIO. The plan path also parses the
 * plan's XML price-list data for a per-service copay percentage, which scales the list price when
 * positive.
 */
namespace Zenmevo.ValdeRix.Services.Turnos
{
    using Zenmevo.Webfeel.IO.Facturacion;
    using Zenmevo.Webfeel.Models;
    using Zenmevo.Webfeel.Models.Entities;
    using System.Xml;
    using Zenmevo.Webfeel;

    public class CopagoService : ServiceWithDbContext
    {
        /// <summary>
        /// The same context handed to the base class; its connection feeds ListaPreciosIO and it
        /// backs both repositories.
        /// </summary>
        private readonly DBContext dbContext;

        public CopagoService(DBContext dBContext) : base(dBContext)
        {
            this.dbContext = dBContext;
        }

        /// <summary>
        /// planID must parse as an int. If no copay is found, or the copay is 0, the full list
        /// price is returned.
        /// </summary>
        public decimal GetCostoByPlan(string planID, string prestacionEntityID)
        {
            ListaPreciosIO listaPreciosIO = new ListaPreciosIO(this.dbContext.Connection, null);

            // Verifico el plan en el repositorio
            Repositories.PlanesRepository planesRepository = new Repositories.PlanesRepository(this.dbContext, "PLAN");

            // Verifico la prestación en el repositorio
            Repositories.PrestacionesRepository prestsRepository = new Repositories.PrestacionesRepository(this.dbContext);

            Plan plan;
            Prestacion prestacion;

            // A non-numeric planID and a repository error both end up as the same
            // BusinessException, and the original exception is discarded.
            try
            {
                // Verifico el plan en el repositorio
                plan = planesRepository.Get(int.Parse(planID));

            }
            catch (System.Exception)
            {
                throw new BusinessException("El plan es incorrecto.");
            }

            // Blocks synchronously on the asynchronous repository lookup.
            try
            {
                // Verifico la prestación en el repositorio
                prestacion = prestsRepository.Get(prestacionEntityID).GetAwaiter().GetResult();
            }
            catch (System.Exception)
            {
                throw new BusinessException("La prestación es incorrecta.");
            }

            // Every failure inside this block is reported as the service missing from the price
            // list, including malformed XML or a non-numeric copago.
            try
            {
                string XmlDataListaPrecio = listaPreciosIO.GetXmlDataLista(plan.EntityID);
                int porcentajeCopago = 0;
                // Empty or null XML data leaves the copay at 0, so the full price is returned.
                if (!string.IsNullOrEmpty(XmlDataListaPrecio))
                {
                    porcentajeCopago = GetCopagoByPrestacion(XmlDataListaPrecio, prestacion.EntityID);
                }

                decimal precio = listaPreciosIO.GetCostoByPlan(plan.EntityID, prestacion.EntityID);

                if (porcentajeCopago > 0)
                {
                    // The copay is a whole-number percentage applied with decimal arithmetic, e.g.
                    // 1500 * 40 / 100 = 600.
                    precio = (precio * porcentajeCopago) / 100;
                }

                return precio;
            }
            catch (System.Exception)
            {
                throw new BusinessException("La prestación no se encuentra en la lista de precios.");
            }
        }

        /// <summary>
        /// listaPrecios is passed through unvalidated, and no copay is applied on this path.
        /// </summary>
        public decimal GetCostoByLista(string listaPrecios, string prestacionEntityID)
        {
            ListaPreciosIO listaPreciosIO = new ListaPreciosIO(this.dbContext.Connection, null);

            // Verifico la prestación en el repositorio
            Repositories.PrestacionesRepository prestsRepository = new Repositories.PrestacionesRepository(this.dbContext);

            Prestacion prestacion;
            try
            {
                // Verifico la prestación en el repositorio
                prestacion = prestsRepository.Get(prestacionEntityID).GetAwaiter().GetResult();
            }
            catch (System.Exception)
            {
                throw new BusinessException("La prestación es incorrecta.");
            }

            try
            {
                return listaPreciosIO.GetCostoByLista(listaPrecios, prestacion.EntityID);
            }
            catch (System.Exception)
            {
                throw new BusinessException("La prestación no se encuentra en la lista base de precios.");
            }
        }

        /// <summary>
        /// Returns the copago of the first "item" whose entityId text matches exactly
        /// (case-sensitive), or 0 when none matches. An item lacking either child element throws.
        /// </summary>
        private int GetCopagoByPrestacion(string XmlDataListaPrecio, string PrestacionEntityID)
        {
            int porcentajeCopago = 0;
            XmlDocument XmlDataPlan = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            XmlDataPlan.XmlResolver = null;
            XmlDataPlan.LoadXml(XmlDataListaPrecio);
            XmlNodeList nodoplanes = XmlDataPlan.GetElementsByTagName("item");
            foreach (XmlNode item in nodoplanes)
            {
                if (string.Equals(item["entityId"].InnerText, PrestacionEntityID))
                {
                    porcentajeCopago = int.Parse(item["copago"].InnerText);
                    break;
                }
            }
            return porcentajeCopago;
        }
    }
}
