/*
 * Holds a scheduling rule: fixed scope fields for agenda, efector, specialty, site, scheme and
 * date range, plus a Reglas dictionary of further filters. Peso turns that scope into a score,
 * EspecificaCoberturas reports whether coverage or plan lists are given, and TieneFiltro checks a
 * flag stored as "on". ReglaBusinessException carries a set of applied rules alongside its
 * exception message.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class Regla
    {
        public int ID { get; set; }
        public int AgendaID { get; set; }
        public int EfectorID { get; set; }
        public string EfectorDescrip { get; set; }
        public int EspecialidadID { get; set; }
        public string EspecialidadDescrip { get; set; }
        public int SedeID { get; set; }
        public string SedeDescrip { get; set; }
        public int EsquemaID { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public int? OriginalID { get; set; }
        public string Estado { get; set; }
        public string Usuario { get; set; }

        public XDocument XMLData { get; set; }

        public string Schema { get; set; }

        public DateTime? Timestamp { get; set; }

        public string Mensaje { get; set; }

        public bool MensajeMostrar { get; set; }

        public bool NotificarPaciente { get; set; }
        public Dictionary<string, Object> Reglas { get; set; }

        public int Peso { get => CalculaPeso(); }

        public bool EspecificaCoberturas { get => HayCoberturas(); }

        public Regla()
        {
            Reglas = new Dictionary<string, object>();
        }

        protected bool HayCoberturas()
        {
            // A key counts only when its value is a JArray holding at least one element.
            if ((Reglas.ContainsKey("coberturas") && (Reglas["coberturas"] as JArray).Any())
                || (Reglas.ContainsKey("planes") && (Reglas["planes"] as JArray).Any()))
                return true;
            return false;
        }

        /// <summary>
        /// Recomputed on each read of Peso. Example: both dates (20 + 30), a specialty (40) and a
        /// non-empty prestaciones list (200) give 290. The pacientes bonus of 1000 exceeds every
        /// other bonus combined (800), so any rule with patients outweighs any without.
        /// </summary>
        protected int CalculaPeso()
        {
            int p = 0;

            if (DateFrom.HasValue || DateTo.HasValue)
                p += 20;

            if (DateFrom.HasValue && DateTo.HasValue)
                p += 30;

            if (EspecialidadID > 0)
                p += 40;

            if (EfectorID > 0)
                p += 100;

            if (SedeID > 0)
                p += 10;

            if (Reglas != null)
            {
                if (Reglas.ContainsKey("prestaciones") && (Reglas["prestaciones"] as JArray).Count > 0)
                    p += 200;

                if (Reglas.ContainsKey("pacientes") && (Reglas["pacientes"] as JArray).Count > 0)
                    p += 1000;

                if (Reglas.ContainsKey("franjaDiaHora") && Reglas["franjaDiaHora"].Equals("on"))
                {
                    p +=  200;
                    if (Reglas.Keys.Any(k => k.Contains("-franja")))
                        p += 200;
                }
            }

            return p;
        }

        public bool TieneFiltro(string filtro)
        {
            return Reglas.ContainsKey(filtro) && Reglas[filtro] != null && Reglas[filtro].Equals("on");
        }
        
    }
    public class ReglaBusinessException : BusinessException
    {
        public ReglaBusinessException(IEnumerable<Regla> reglasAplicadas, string message = null) : base(message)
        {
            ReglasAplicadas = reglasAplicadas;
        }

        public IEnumerable<Regla> ReglasAplicadas { get; }
        /// <summary>
        /// Kept apart from the Exception message passed to the base constructor, and starts as
        /// null.
        /// </summary>
        public string Mensaje { get; set; } = null;
    }
}
