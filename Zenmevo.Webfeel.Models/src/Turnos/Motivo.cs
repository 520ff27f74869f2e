/*
 * A plain pair of a string Id and a description.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
    public class Motivo
    {
        public string Id { get; set; }
        public string Descripcion { get; set; }
    }
}
