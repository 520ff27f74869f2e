/*
 * Ten string settings, null until set, for RiscoQueda fields, religious or spiritual conditions,
 * language and hearing barriers, mental, physical and emotional vulnerability, and
 * BiometriaIsento.
 */
namespace Zenmevo.Webfeel.Models.General
{
   public class RiesgoCaidaXMLPaths
    {
        public string RiscoQuedaSN { get; set; }

        public string RiscoQuedaDet { get; set; }

        public string CondicionesReligEspiritual { get; set; }

        public string CondicionesImportantesDet { get; set; }

        public string BarrerraIdioma { get; set; }

        public string BarrerraAuditiva { get; set; }

        public string VulnerabilidadIncapMental { get; set; }

        public string VulnerabilidadIncapFisica { get; set; }

        public string VulnerabilidadIncapEmocional { get; set; }

        public string BiometriaIsento { get; set; }
    }
}
