/*
 * Summary views of an audited flow run, grouping a patient's visit, its appointment, the ordered
 * steps and the rules that failed. AuditoriaResumen is the root; AuditoriaTurnoResumen,
 * AuditoriaPasoResumen and AuditoriaReglaResumen hang beneath it. Lists start empty so callers can
 * append without null checks.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public class AuditoriaResumen
    {
        public Guid CorrelationId { get; set; }
        public string Documento { get; set; }
        public int? IdPaciente { get; set; }
        public string Sede { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime? HoraIngreso { get; set; }
        public DateTime? HoraFin { get; set; }
        public ETipoFlujo? TipoFlujo { get; set; }
        /// <summary>
        /// Computed from TipoFlujo only and has no setter; a null TipoFlujo or any value outside
        /// the three named cases reads as "No determinado".
        /// </summary>
        public string TipoFlujoDescripcion
        {
            get
            {
                switch (TipoFlujo)
                {
                    case ETipoFlujo.Consultorio:
                        return "Consultorio (con turno)";
                    case ETipoFlujo.Admision:
                        return "Admisión (sin turno)";
                    case ETipoFlujo.Guardia:
                        return "Guardia";
                    default:
                        return "No determinado";
                }
            }
        }
        public bool Exitoso { get; set; }
        public string ResultadoFinal { get; set; }
        public string FilaAsignada { get; set; }
        public int? NumeroOrden { get; set; }
        public string RecepcionAsignada { get; set; }
        public AuditoriaTurnoResumen Turno { get; set; }
        /// <summary>
        /// Steps and failed rules are separate lists; a failed rule may appear both here and inside
        /// its step's Reglas.
        /// </summary>
        public List<AuditoriaPasoResumen> Pasos { get; set; } = new List<AuditoriaPasoResumen>();
        public List<AuditoriaReglaResumen> ReglasFallidas { get; set; } = new List<AuditoriaReglaResumen>();
    }

    public class AuditoriaTurnoResumen
    {
        public int? IdCita { get; set; }
        public int? IdAgenda { get; set; }
        public DateTime? FechaHora { get; set; }
        public string Especialidad { get; set; }
    }

    public class AuditoriaPasoResumen
    {
        public DateTime Timestamp { get; set; }
        public EEventoAuditoria Evento { get; set; }
        public string Descripcion { get; set; }
        public bool Exitoso { get; set; }
        public string Mensaje { get; set; }
        public List<AuditoriaReglaResumen> Reglas { get; set; } = new List<AuditoriaReglaResumen>();
    }

    public class AuditoriaReglaResumen
    {
        public string Regla { get; set; }
        public string ValorConfigurado { get; set; }
        public string ValorEvaluado { get; set; }
        /// <summary>
        /// Nullable: null means the rule produced no pass or fail result.
        /// </summary>
        public bool? Cumple { get; set; }
        public string Detalle { get; set; }
    }
}
