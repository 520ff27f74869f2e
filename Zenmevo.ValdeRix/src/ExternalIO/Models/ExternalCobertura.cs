/*
 * Pairs external Cobertura and plan IDs with NroAfiliado, all strings; ExternalPatient holds a
 * list of these.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class ExternalCobertura
    {
        public string CoberturaExternalID { get; set; }
        public string PlanExternalID { get; set; }
        public string NroAfiliado { get; set; }
    }

}
