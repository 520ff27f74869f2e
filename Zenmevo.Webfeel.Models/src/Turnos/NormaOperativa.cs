/*
 * A plain record pairing an integer ID with a string Data payload.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
    public class NormaOperativa
    {
        public int ID { get; set; }
        public string Data { get; set; }
    }
}
