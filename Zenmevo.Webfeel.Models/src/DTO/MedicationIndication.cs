/*
 * Describes one medication to indicate: trade and generic names, quantity, whether the treatment
 * is prolonged, indication text and entity ID.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class MedicationIndication
    {
        public string TradeName { get; set; }

        public string GenericName { get; set; }

        public int Quantity { get; set; }

        public bool ProlongedTreatment { get; set; }

        public string Indications { get; set; }

        public string EntityID { get; set; }
    }
}
