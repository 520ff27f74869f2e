/*
 * Credit note record tied to an invoice by FacturaID, with site, creator, number, text date and
 * observation.
 */
namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class NotaCreditoDw
    {
        public int ID { get; set; }

        public int FacturaID { get; set; }

        public int UserCreatorID { get; set; }

        public int SedeID { get; set; }

        public string NumeroNotaCredito { get; set; }

        public string Fecha { get; set; }

        public string Observacion { get; set; }
    }
}
