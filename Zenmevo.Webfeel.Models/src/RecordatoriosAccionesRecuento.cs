/*
 * Tally record holding integer confirmation and cancellation counts for one MessageType and Origen
 * pair.
 */
namespace Zenmevo.Webfeel.Models
{
    public class RecordatoriosAccionesRecuento
    {
        public string MessageType { get; set; }
        public string Origen { get; set; }
        public int Confirmaciones { get; set; }
        public int Cancelaciones { get; set; }
    }
}
