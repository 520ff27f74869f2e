/*
 * Plain data holder for an analysis item in an order: entity ID, numeric code, external ID and
 * description.
 */
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;


namespace Zenmevo.Webfeel.Models.Turnos.Orders
{
    public class Analisis
    {
        public string EntityID { get; set; }

        public int Code { get; set; }

        public string ExternalID { get; set; }

        public string Description { get; set; }
    }
}
