/*
 * Link row tying a credit note to one invoiced service line.
 */
namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class PrestacionNotaCreditoDw
    {
        public int ID { get; set; }

        public int NotaCreditoID { get; set; }

        public int PrestacionFacturaID { get; set; }
    }
}
