/*
 * Diagnosis entry: a key string and its description.
 */
namespace Zenmevo.Webfeel.Models.Models
{
    public class Diagnostico
    {
        public string Clave { get; set; }

        public string Descripcion { get; set; }
    }
}
