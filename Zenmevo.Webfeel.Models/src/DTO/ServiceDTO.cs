/*
 * Service row with entity ID, a numeric code, description, external ID and XML data.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class ServiceDTO
    {
        public string EntityID { get; set; }

        public int Code { get; set; }

        public string Description { get; set; }

        public string ExternalID { get; set; }
        public string XMLData { get; set; }
    }
}
