/*
 * Result of reassigning appointments: two lists split the appointments that got a new slot from
 * those that did not. Each reassigned entry links the origin appointment to the new one and to the
 * target schema and agenda. Each failed entry keeps its origin schema, its agenda and a failure
 * reason.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.DTO
{
    public class TurnosReasignadosResultDTO
    {
        public List<TurnoReasignadoDTO> TurnosReasignados { get; set; }

        public List<TurnoNoReasignadoDTO> TurnosNoReasignados { get; set; }
    }

    public class TurnoReasignadoDTO
    {
        public int IdTurnoOrigen { get; set; }
        public int IdTurnoReasignado { get; set; }

        public int IdEsquemaDestino { get; set; }

        public int IdAgendaDestino { get; set; }

        public string Horario { get; set; }

        public string Paciente { get; set; }

        public string Especialidad { get; set; }
    }

    public class TurnoNoReasignadoDTO
    {
        public int IdTurnoOrigen { get; set; }

        public int IdEsquemaOrigen { get; set; }

        public int IdAgendaOrigen { get; set; }

        public string MotivoFallo { get; set; }
        public string Horario { get; set; }

        public string Paciente { get; set; }

        public string Especialidad { get; set; }
    }
}
