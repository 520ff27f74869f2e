/*
 * Preexisting condition with numeric ID, description, and a code plus the code's type.
 */
namespace Zenmevo.Webfeel.Models.Models
{
    public class PreexistingCondition
    {
        public int Id { get; set; }

        public string Descripcion { get; set; }

        public string Codigo { get; set; }

        public string TipoCodigo { get; set; }
    }
}
