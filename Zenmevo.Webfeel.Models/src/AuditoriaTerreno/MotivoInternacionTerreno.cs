/*
 * Pairs a hospitalization reason code with its description.
 */
namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class MotivoInternacionTerreno
    {
        public string Codigo { get; set; }
        public string Descripcion { get; set; }
    }
}
