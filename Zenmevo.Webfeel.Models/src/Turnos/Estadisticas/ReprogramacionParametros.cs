/*
 * Carries the filters for a rescheduling statistics query: a date range, a company list, optional
 * site, specialty and agendable IDs, and three flags that choose grouping by site, agendable or
 * reason.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Turnos.Estadisticas
{
    public class ReprogramacionParametros
    {
        public DateTime Desde { get; set; }
        public DateTime Hasta { get; set; }
        public IEnumerable<string> Empresas { get; set; }
        public int? SedeID { get; set; }
        public int? EspecialidadID { get; set; }
        public int? AgendableID { get; set; }

        public bool AgrupSede { get; set; }
        public bool AgrupAgendable { get; set; }
        public bool AgrupMotivo { get; set; }
    }
}
