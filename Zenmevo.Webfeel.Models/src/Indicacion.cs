/*
 * Plain data holder pairing an item code with a description.
 */
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    public class Indicacion
    {
        public string Cod_Item { get; set; }
        public string Descripcion { get; set; }
    }
}
