/*
 * One audit entry for a patient flow step: correlation id, event, flow type, appointment and queue
 * details, success flag and message, plus the rules evaluated during that step.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public class Auditoria
    {
        public long Id { get; set; }
        /// <summary>
        /// Entries sharing this value belong to the same flow run.
        /// </summary>
        public Guid CorrelationId { get; set; }
        public string ContextKey { get; set; }
        public DateTime Timestamp { get; set; }
        public int? IdSede { get; set; }
        public int? IdPaciente { get; set; }
        public ETipoFlujo? TipoFlujo { get; set; }
        public EEventoAuditoria Evento { get; set; }
        public int? IdCita { get; set; }
        public int? IdAgenda { get; set; }
        public DateTime? FechaHoraTurno { get; set; }
        public string Especialidad { get; set; }
        public bool Exitoso { get; set; }
        public string MensajeResultado { get; set; }
        public string LetraFila { get; set; }
        public int? NumeroOrden { get; set; }
        public int? IdRecepcion { get; set; }
        public string RecepcionDescripcion { get; set; }

        /// <summary>
        /// Starts as an empty list, so a new entry can take rules without a null check.
        /// </summary>
        public List<AuditoriaRegla> ReglasEvaluadas { get; set; } = new List<AuditoriaRegla>();
    }
}
