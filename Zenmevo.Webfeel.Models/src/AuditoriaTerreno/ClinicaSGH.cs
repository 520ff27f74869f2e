/*
 * Pairs an SGH code with a provider name, both held as strings.
 */
namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class ClinicaSGH
    {
        public string SGH { get; set; }
        public string Prestador { get; set; }
    }
}
