/*
 * Links an attention record id with an act id and an external id.
 */
namespace Zenmevo.Webfeel.Models
{
    public class Attestation
    {
        public int ID { get; set; }
        public int IDAtencion { get; set; }
        public string ActID { get; set; }
        public string ExternalID { get; set; }
    }
}
