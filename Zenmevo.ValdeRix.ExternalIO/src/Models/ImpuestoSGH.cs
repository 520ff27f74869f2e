/*
 * Holds tax data with every field as a string, including the minimum amount, so callers must parse
 * any numbers themselves.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class ImpuestoSGH
    {
        public string Aliper { get; set; }
        public string Cuit { get; set; }
        public string IdProvincia { get; set; }
        public string Descripcion { get; set; }
        public string MinimoNoImponible { get; set; }
    }
}
