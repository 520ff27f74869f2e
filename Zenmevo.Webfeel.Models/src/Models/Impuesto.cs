/*
 * Tax entry with detail text, a percentage and a non-taxable minimum as doubles, and a numeric
 * CUIT.
 */
namespace Zenmevo.Webfeel.Models.Models
{
    public class Impuesto
    {
        public string Detalle { get; set; }

        public double Porcentaje { get; set; }

        public double MinimoNoImponible { get; set; }

        public long CUIT { get; set; }
    }
}
