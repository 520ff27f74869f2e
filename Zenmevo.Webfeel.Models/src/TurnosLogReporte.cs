/*
 * Holds one report row for a Turno log entry, with origin and its detail, operation, Cantidad,
 * Sede, Usuario, origin date, Turno date and time, observations, system, agenda, specialty and
 * state.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class TurnosLogReporte
    {
        public int IdTurno { get; set; }
        public string OrigenDetalle { get; set; }
        public string Origen { get; set; }
        public string Operacion { get; set; }
        public int Cantidad { get; set; }
        public string Sede { get; set; }
        public string Usuario { get; set; }
        public DateTime FechaDeOrigen { get; set; }
        public DateTime FechaHoraTurno { get; set; }
        public string Observaciones { get; set; }
        public string Sistema { get; set; }
        public string Agenda { get; set; }
        public string Especialidad { get; set; }
        public string Estado { get; set; }
    }
}
