/*
 * Describes one slot: a patient ID, a date and time, an agendable value and an observation.
 * PacienteData and PrestacionData hold optional loaded objects.
 */
using Zenmevo.Webfeel.Models.Turnos;
using System;

namespace Zenmevo.Webfeel.Models.CID
{
    public class CIDSlot
    {
        public int Paciente { get; set; }
        public DateTime FechaHora { get; set; }
        public int Agendable { get; set; }
        public string Observacion { get; set; }

        public Paciente PacienteData { get; set; }
        public CitaPrestacion PrestacionData { get; set; }
    }
}
