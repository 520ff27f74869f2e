/*
 * Per-MessageType tally record holding sent and error counts separately for email and WhatsApp,
 * each defaulting to zero.
 */
namespace Zenmevo.Webfeel.Models
{
    public class RecordatoriosRecuento
    {
        public string MessageType { get; set; }
        public int EmailEnviados { get; set; }
        public int EmailErrores { get; set; }

        public int WhatsappEnviados { get; set; }
        public int WhatsappErrores { get; set; }
    }
}
