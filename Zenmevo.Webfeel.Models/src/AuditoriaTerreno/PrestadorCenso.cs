/*
 * Pairs a provider code with the provider's name.
 */
namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class PrestadorCenso
    {
        public string CodPrestador { get; set; }
        public string Prestador { get; set; }
    }
}
