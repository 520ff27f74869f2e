/*
 * Invoiced service line for an appointment. It splits the amount into a coverage part and a
 * patient part, with quantity, coverage, plan, external invoice ID and an integer service code.
 */
namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class PrestacionFacturaDw
    {
        public int ID { get; set; }

        public int CitaID { get; set; }

        public string DescripcionPrestacion { get; set; }

        public decimal ImporteCobertura { get; set; }

        public decimal ImportePaciente { get; set; }

        public int Cantidad { get; set; }

        public int CoberturaID { get; set; }

        public int PlanID { get; set; }
        public int InvoiceExternalID { get; set; }
        public int CodigoPrestacion { get; set; }
    }
}
