/*
 * Abstract base for a Sede read from an external system, with name, tax identifier, IP range and
 * active flag.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public abstract class ExternalSede
    {
        /// <summary>
        /// IdSede is a byte, so it holds only values 0 through 255.
        /// </summary>
        public byte IdSede { get; set; }
        public string Nombre { get; set; }
        public string RazonSocial { get; set; }
        public string TipoIdentificadorFiscal { get; set; }
        public string IdentificadorFiscal { get; set; }
        public string IPRange { get; set; }
        public bool Activa { get; set; }
    }
}
