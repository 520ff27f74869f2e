/*
 * Holds one requested practice within a set, with its ID, description, external ID and decimal
 * quantity.
 */
namespace Zenmevo.Webfeel.Models.Claims
{
    public class AuthorizationPracticesRequest
    {
        public int ID { get; set; }
        public int SetID { get; set; }
        public int RequestID { get; set; }
        public string MedicalPracticeID { get; set; }
        public string MedicalPracticeDescription { get; set; }
        public string ExternalID { get; set; }
        public decimal Quantity { get; set; }
    }
}
