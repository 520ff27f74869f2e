/*
 * One ranking entry: a service ID, its description and a count.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class ServicioRankingDTO
    {
        public string IdServicio { get; set; }
        public string Descripcion { get; set; }
        public int Cantidad { get; set; }
    }
}
