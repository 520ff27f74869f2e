/*
 * Pairs a CD_VIA code with its description.
 */
namespace Zenmevo.Webfeel.Models
{
    public class Via
    {
        public string CD_VIA { get; set; }
        public string Descripcion { get; set; }
    }
}
