/*
 * Groups the Especialidades, Agendables, Sedes and Prestaciones of an agenda into one object; it
 * holds data only, with no logic.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class ParticipantesAgenda
    {
        public IEnumerable<Especialidad> Especialidades { get; set; }
        public IEnumerable<Agendable> Agendables { get; set; }
        public IEnumerable<Sede> Sedes { get; set; }
        public IEnumerable<Prestacion> Prestaciones { get; set; }
    }
}
