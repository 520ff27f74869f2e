/*
 * Groups one field hospitalization's identifiers, dates, provider and notes with its lists of
 * visit acts and discharge acts. All scalar values are strings.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class InternacionTerreno
    {
        public string IdOrden { get; set; }
        public string FechaInternacion { get; set; }
        public string FechaEgreso { get; set; }
        public string IdInternacion { get; set; }
        public string Prestador { get; set; }
        public string Obs { get; set; }
        public string InternacionActoId { get; set; }
        /// <summary>
        /// Visitas and Egresos start as empty lists. Callers can add to them without a null check
        /// unless a setter assigns null.
        /// </summary>
        public List<ActoAuditoriaTerreno> Visitas { get; set; } = new List<ActoAuditoriaTerreno>();
        public List<ActoAuditoriaTerreno> Egresos { get; set; } = new List<ActoAuditoriaTerreno>();
    }
}
