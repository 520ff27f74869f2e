/*
 * Holds the parameter bag read through parameters.As<SGHExternalParameters>() in
 * CoberturaSGHServices, where only Sede is used and must not be null. Every value here, birth date
 * included, is a string.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    class SGHExternalParameters
    {
        public string nroDocumento { get; set; }
        public string tipoDocumento { get; set; }
        public string nombres { get; set; }
        public string apellidos { get; set; }
        public string sexo { get; set; }
        public string fechaNacimiento { get; set; }
        public string nroAfiliado { get; set; }
        public string ActTypeId { get; set; }
        public string IdDoctor { get; set; }
        public string CoberturaId { get; set; }
        public string Sede { get; set; }
    }
}
