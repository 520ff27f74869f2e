/*
 * Plain holder of four string properties, each null until set.
 */
namespace Zenmevo.Webfeel.Models
{
    public class ProblemCatalog
    {
        public string Clave { get; set; }
        public string Codigo { get; set; }
        public string Descrip { get; set; }
        public string Notas { get; set; }
    }
}
