/*
 * Billing batch record with ID, code, description and an integer DiaTentativo.
 */
namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class FactLote
    {
        public string IdLote { get; set; }

        public string CodigoLote { get; set; }

        public string Descripcion { get; set; }

        public int DiaTentativo { get; set; }
    }
}
