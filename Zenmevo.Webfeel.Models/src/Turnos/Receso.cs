/*
 * Represents a break in a professional's schedule, optionally narrowed to up to three specialties
 * and one site, and decides whether it reaches a schedule scheme or a concrete appointment slot.
 * AfectaEsquema matches on professional, first specialty and site only; Afecta matches on every
 * listed specialty and then on dates and times. IdEspecialidades gathers the three optional
 * specialty IDs for that check.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class Receso
    {
        public Motivo Motivo { get; set; }
        public string Observacion { get; set; }
        public int IDReceso { get; set; }
        public int? IDEspecialidad { get; set; }
        public int? IDEspecialidad2 { get; set; }
        public int? IDEspecialidad3 { get; set; }
        public int? IDSede { get; set; }
        public int IDProfesional { get; set; }
        public DateTime FechaDesde { get; set; }
        public DateTime? FechaHasta { get; set; }
        public TimeSpan? HoraDesde { get; set; }
        public TimeSpan? HoraHasta { get; set; }

        
        /// <summary>
        /// Indica si el esquema es alcanzado por este receso
        /// </summary>
        /// <param name="esquema"></param>
        /// <returns></returns>
        public bool AfectaEsquema(IEsquema esquema)
        {
            if (esquema == null)
                throw new ArgumentNullException(nameof(esquema));

            // Only the agenda's first Agendable is compared, and First throws when there is none;
            // only IDEspecialidad is checked here, so IDEspecialidad2 and 3 do not widen the
            // match. A null IDSede matches any site.
            if (this.IDProfesional == esquema.Agenda.Agendables.First().EntRoleID
            && (!this.IDEspecialidad.HasValue || esquema.Agenda.Especialidades.Any(e => e.EntRoleID == this.IDEspecialidad.Value))
            && (!this.IDSede.HasValue || this.IDSede.Value == esquema.Agenda.Sede.EntRoleID)
               )
                return true;            
            return false;
        }

        /// <summary>
        /// False when the professional, specialty or site don't match; whole-day matching when the
        /// date range isn't one instant; otherwise an exact date-and-time window.
        /// </summary>
        public bool Afecta(int agendableId, int especialidadId, int sedeId, DateTime fechaHora)
        {
            // The specialty list is consulted only when IDEspecialidad has a value; with it null,
            // IDEspecialidad2 and 3 are ignored and every specialty matches.
            if (IDProfesional != agendableId
                || (IDEspecialidad.HasValue && !IdEspecialidades.Contains(especialidadId))
                || (IDSede.HasValue && IDSede.Value != sedeId))
                return false;
            // A null FechaHasta counts as different and its lifted comparison is false, so the
            // result is false. Only fechaHora's date is compared: 10/03 00:00 to 12/03 00:00
            // covers 12/03 15:00, but a FechaDesde of 10/03 08:00 excludes 10/03.
            if (FechaDesde != FechaHasta)
                return FechaDesde <= fechaHora.Date && FechaHasta >= fechaHora.Date;
            if (!HoraDesde.HasValue || !HoraHasta.HasValue)
                return false;

            // Returns false unless HoraDesde and HoraHasta have values; e.g.
            // 10/03 plus 09:00 to 10/03 plus 12:00.
            return FechaDesde.Add(HoraDesde.Value) <= fechaHora && FechaHasta.Value.Add(HoraHasta.Value) >= fechaHora;
        }
        /// <summary>
        /// Rebuilt on every read in the order 1, 2, 3, skipping nulls and keeping duplicates; empty
        /// when all three are null.
        /// </summary>
        public List<int> IdEspecialidades
        {
            get
            {
                List<int> especialidades = new List<int>();
                if (IDEspecialidad.HasValue)
                {
                    especialidades.Add(IDEspecialidad.Value);
                }
                if (IDEspecialidad2.HasValue)
                {
                    especialidades.Add(IDEspecialidad2.Value);
                }
                if (IDEspecialidad3.HasValue)
                {
                    especialidades.Add(IDEspecialidad3.Value);
                }
                return especialidades;
            }
        }


    }    
}
