/*
 * Represents one bookable time on an agenda and scheme, with break and holiday markers.
 * Specialties can be switched off per slot: InhabilitarEspecialidad records an agenda specialty's
 * ID in a private set, and EspecialidadesHabilitadas filters the agenda's specialties against it
 * on each read.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>
    /// Cada slot invidual, asociado a una agenda y un esquema (que contiene los datos de la agenda!)
    /// </summary>
    public class Slot
    {
        public int AgendaId { get; set; }
        public Agenda Agenda { get; set; }
        /// <summary>
        /// Json.NET cannot create an interface-typed property on its own, so EsquemaJsonConverter
        /// handles IEsquema.
        /// </summary>
        [JsonConverter(typeof(EsquemaJsonConverter))]
        public IEsquema Esquema { get; set; }
        public DateTime Fecha { get; set; }
        public TimeSpan Hora { get; set; }
        public int? FormaAtencionId { get; set; }
        public bool Receso { get; set; }
        public string MotivoReceso { get; set; }
        public string ObservacionReceso { get; set; }
        public bool? EsFeriado { get; set; }
        /// <summary>
        /// Fecha at midnight plus Hora 09:30 gives that date at 09:30.
        /// </summary>
        public DateTime FechaHora { get => Fecha.Add(Hora); }
        HashSet<int> _especialidadesInhabilitadas = new HashSet<int>();
        public void InhabilitarEspecialidad(int entRoleId)
        {
            // Throws KeyNotFoundException with no agenda or an ID that is not among its
            // specialties; adding an ID twice changes nothing.
            if (Agenda == null || !Agenda.Especialidades.Any(e => e.EntRoleID == entRoleId))
                throw new KeyNotFoundException();
            this._especialidadesInhabilitadas.Add(entRoleId);
        }
        public IEnumerable<Especialidad> EspecialidadesHabilitadas => Agenda?.Especialidades.Where(e => !_especialidadesInhabilitadas.Contains(e.EntRoleID)) ?? new List<Especialidad>();
    }
}
