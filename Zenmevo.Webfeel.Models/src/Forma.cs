/*
 * Pairs a form code with its description.
 */
namespace Zenmevo.Webfeel.Models
{
    // Forma.cs
    public class Forma
    {
        public string CD_FORMA { get; set; }
        public string Descripcion { get; set; }
    }
}
