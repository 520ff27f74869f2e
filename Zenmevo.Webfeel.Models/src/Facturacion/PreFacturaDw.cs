/*
 * Pre-invoice record keyed by integer IDs for plan, site, invoice, appointment and coverage.
 * Authorization and patient data travel as raw XML strings and the date as text.
 */
namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class PreFacturaDw
    {
        public int ID { get; set; }

        public int NroAfiliado { get; set; }

        public int PlanID { get; set; }

        public int SedeID { get; set; }

        public int FacturaID { get; set; }

        public string Fecha { get; set; }

        public string XMLAutorizacion { get; set; }

        public string XMLPaciente { get; set; }
        
        public decimal Liquidacion { get; set; }

        public int CitaID { get; set; }

        public int CoberturaID { get; set; }
    }
}
