/*
 * Invoice record linking a pre-invoice, a site, an appointment and the creating user by integer
 * IDs. It also holds the customer's name, tax ID, address and phone. Fecha is a string, so its
 * format is set by whoever fills it.
 */
namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class FacturaDw
    {
        public int ID { get; set; }

        public int PreFacturaID { get; set; }

        public int SedeID { get; set; }

        public int TipoIVA { get; set; }

        public string CondicionDeVenta { get; set; }

        public string Ciudad { get; set; }

        public string Direccion { get; set; }

        public string Fecha { get; set; }

        public string NumeroFactura { get; set; }

        public string Observacion { get; set; }

        public string RazonSocial { get; set; }

        public string RUC { get; set; }

        public string Telefono { get; set; }
        
        /// <summary>
        /// The collected amount is a decimal, which avoids binary rounding on money.
        /// </summary>
        public decimal ImporteCobrado { get; set; }

        public int CitaID { get; set; }

        public int UserCreatorID { get; set; }
    }
}
