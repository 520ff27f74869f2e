/*
 * Maps a billing plan to a service, with integer minimum and maximum quantity bounds.
 */
namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class FactMapeo
    {
        public string IdMapeoFacturacion { get; set; }

        public string IdPlanFacturacion { get; set; }

        public string IdServicio { get; set; }

        public int CantidadMinima { get; set; }

        public int CantidadMaxima { get; set; }
    }
}
