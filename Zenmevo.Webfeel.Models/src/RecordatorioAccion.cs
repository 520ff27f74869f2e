/*
 * Flat record for one IdCita: a message type, a raw XML payload string and an optional last-update
 * time, followed by independent boolean flags for sends and for confirmation or cancellation
 * answers per channel and, for email, per variant. Every flag defaults to false, so an unset flag
 * cannot be told apart from an explicit false.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class RecordatorioAccion
    {
        public int IdCita { get; set; }
        public string MessageType { get; set; }
        public string MessageXML { get; set; }
        public DateTime? LastUpdateMessage { get; set; }
        //Enviados
        public bool WhatsappEnviado { get; set; }
        public bool EmailEnviado { get; set; }
        //Respuestas
        public bool ConfirmacionWhatsapp { get; set; }
        public bool CancelacionWhatsapp { get; set; }


        public bool ConfirmacionesEmailMismoDia { get; set; }
        public bool CancelacionesEmailMismoDia { get; set; }

        public bool ConfirmacionesEmailDosDias { get; set; }
        public bool CancelacionesEmailDosDias { get; set; }

        public bool ConfirmacionesEmailCincoDias { get; set; }
        public bool CancelacionesEmailCincoDias { get; set; }
    }
}
