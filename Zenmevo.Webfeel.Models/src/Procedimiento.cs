/*
 * Abstract base holding an integer ID and three strings, which derived procedure types inherit.
 */
namespace Zenmevo.Webfeel.Models
{
    public abstract class Procedimiento
    {
        public int ID { get; set; }
        public string ProcedimientoID { get; set; }
        public string ActID { get; set; }
        public string Tipo { get; set; }
    }
}
