/*
 * Holds an integer Id together with one string field, NR_ATENDIMENTO_P.
 */
namespace Zenmevo.Webfeel.Models.Models
{
    public class AdjuntosTasy
    {
        public int Id { get; set; }
        public string NR_ATENDIMENTO_P { get; set; }
    }
}
