/*
 * String settings, null until set, for the responsible person's name, kinship, documents, address
 * and mail. CPF and mail each have a separate No companion.
 */
namespace Zenmevo.Webfeel.Models.General
{
    public class ResponsablePacienteXMLPaths
    {
        public string NomeResponsavel { get; set; }

        public string ParentescoResponsavel { get; set; }

        public string CPFResponsavel { get; set; }

        public string CPFResponsavelNo { get; set; }

        public string RGResponsavel { get; set; }

        public string NacionalidadResponsavel { get; set; }

        public string PasaporteResponsavel { get; set; }

        public string DomicilioDOMCEP { get; set; }

        public string ResponsavelMail { get; set; }

        public string ResponsavelMailBRNo { get; set; }
    }
}
