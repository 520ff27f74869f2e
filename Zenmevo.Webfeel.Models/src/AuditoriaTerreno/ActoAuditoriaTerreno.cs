/*
 * Holds one audit act within a field hospitalization as plain strings, including date, type and
 * attachment flag.
 */
namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class ActoAuditoriaTerreno
    {
        public string Fecha { get; set; }
        public string ActId { get; set; }
        public string Tipo { get; set; }
        public string TieneAdjunto { get; set; }
        public string CargoAdministrativo { get; set; }
    }
}
