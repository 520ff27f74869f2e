/*
 * Flat record of one message outcome keyed by IDMessage and IdCita. It holds the type, the status,
 * the payload as both JSON and XML strings, a creation time, appointment and patient contact data,
 * the site, the error type and text, and separate status strings for email and WhatsApp. Only the
 * two integer keys default to zero rather than null.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class RecordatorioError
    {
        public int IDMessage { get; set; }
        public int IdCita { get; set; }
        public string MessageType { get; set; }
        public string MessageStatus { get; set; }
        public string MessageJson { get; set; }
        public string MessageXML { get; set; }
        public DateTime? CreateMessage { get; set; }



        public DateTime? FechaTurno { get; set; }

        public string EmailPaciente { get; set; }

        public string TelefonoPaciente { get; set; }

        public string NaturalPersonCode { get; set; }

        public string NombrePaciente { get; set; }

        public string Sede { get; set; }
        public string TipoError { get; set; }
        public string MensajeError { get; set; }

        public string EstadoEmail { get; set; }
        public string EstadoWhatsApp { get; set; }
    }
}
