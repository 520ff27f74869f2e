/*
 * Decides whether a scheduling rule (Regla) applies to a patient, coverage, plan and service, to a
 * schedule template (IEsquema), to a concrete slot, or to a site and date, and offers small
 * predicates over the rule's Reglas dictionary (keys set to "on", "SI"/"NO" values, JSON arrays).
 * Every member is static and the only shared state is the two readonly string arrays. The Alcance
 * overloads first test specialty, provider, site and date range, where a zero ID or null date
 * means no restriction. When the day/time band flag is on, they then require the target weekday to
 * be included, apply its weekly pattern through FranjaReglaCaeEseDia, and compare "start?end" time
 * bands by the text of their first five characters and of characters 6 to 10.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;
using System.Linq;
using System;
using Newtonsoft.Json.Linq;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.ValdeRix.Services.Turnos
{

    public class ReglasAlcance
    {

        /// <summary>
        /// Indexed like DayOfWeek (Sunday = 0), so the template overload reads it with DiaSemana -
        /// 1, which takes DiaSemana as 1 for Sunday through 7 for Saturday. The names build keys
        /// such as "dia-lunes-incluir".
        /// </summary>
        public static readonly string[] dias =
            { "domingo", "lunes", "martes", "miercoles", "jueves", "viernes", "sabado" };

        /// <summary>
        /// An explicit "SI" or "NO" is what ReglaQueAfectaOferta looks for; a missing key or any
        /// other value counts as not affecting the offer.
        /// </summary>
        private static readonly string[] valoresQueAfectanHabilitacion = { "SI", "NO" };



        /// <summary>
        /// Each of the four lists restricts only when it is present and non-empty. Coverage, plan
        /// and patient are matched by the integer EntRoleID and the service by the EntityID string.
        /// Example: with coberturas [{EntRoleID:5}], a coverage of 5 passes and the default -1
        /// fails. A key that does not hold a JArray gives null from the "as" cast, Count then
        /// throws, and the catch turns that into false.
        /// </summary>
        public static bool ChequearAplica(Regla regla, int paciente, int cobertura = -1, int plan = -1 , string prestacion = null)
        {
            try
            {
                if (regla.Reglas.ContainsKey("coberturas"))
                {
                    JArray coberturasPermitidas = regla.Reglas["coberturas"] as JArray;
                    if (coberturasPermitidas.Count > 0)
                    {
                        if (cobertura == -1 ||
                            !coberturasPermitidas.Any(e => e.Value<int>("EntRoleID") == cobertura))
                            return false;

                    }
                }

                if (regla.Reglas.ContainsKey("planes"))
                {
                    JArray planesPermitidas = regla.Reglas["planes"] as JArray;
                    if (planesPermitidas.Count > 0)
                    {
                        if (plan == -1 ||
                            !planesPermitidas.Any((e) => e.Value<int>("EntRoleID") == plan))
                            return false;
                    }
                }
                if (regla.Reglas.ContainsKey("pacientes"))
                {
                    JArray pacientesPermitidos = regla.Reglas["pacientes"] as JArray;
                    if (pacientesPermitidos.Count > 0)
                    {
                        if (paciente <= 0 ||
                           !pacientesPermitidos.Any((e) => e.Value<int>("EntRoleID") == paciente))
                            return false;
                    }
                }
                if (regla.Reglas.ContainsKey("prestaciones"))
                {
                    JArray prestacionesPermitidas = regla.Reglas["prestaciones"] as JArray;
                    if (prestacionesPermitidas.Count > 0)
                    {
                        if (prestacion is null ||
                            !prestacionesPermitidas.Any((e) => e.Value<string>("EntityID") == prestacion))
                            return false;
                    }
                }
            }
            catch (Exception )
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Same four checks as the integer overload, except that coverage and plan are compared
        /// with the string "id" property of each entry and null stands for an unknown value. The
        /// patient and service checks are unchanged.
        /// </summary>
        public static bool ChequearAplica(Regla regla, int paciente, string cobertura, string plan, string prestacion = null)
        {
            try
            {
                if (regla.Reglas.ContainsKey("coberturas"))
                {
                    JArray coberturasPermitidas = regla.Reglas["coberturas"] as JArray;
                    if (coberturasPermitidas.Count > 0)
                    {
                        if (cobertura == null ||
                            !coberturasPermitidas.Any(e => e.Value<string>("id") == cobertura))
                            return false;

                    }
                }

                if (regla.Reglas.ContainsKey("planes"))
                {
                    JArray planesPermitidas = regla.Reglas["planes"] as JArray;
                    if (planesPermitidas.Count > 0)
                    {
                        if (plan == null ||
                            !planesPermitidas.Any((e) => e.Value<string>("id") == plan))
                            return false;
                    }
                }
                if (regla.Reglas.ContainsKey("pacientes"))
                {
                    JArray pacientesPermitidos = regla.Reglas["pacientes"] as JArray;
                    if (pacientesPermitidos.Count > 0)
                    {
                        if (paciente <= 0 ||
                           !pacientesPermitidos.Any((e) => e.Value<int>("EntRoleID") == paciente))
                            return false;
                    }
                }
                if (regla.Reglas.ContainsKey("prestaciones"))
                {
                    JArray prestacionesPermitidas = regla.Reglas["prestaciones"] as JArray;
                    if (prestacionesPermitidas.Count > 0)
                    {
                        if (prestacion is null ||
                            !prestacionesPermitidas.Any((e) => e.Value<string>("EntityID") == prestacion))
                            return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }


            return true;



        }




        public static bool Alcance(Regla regla, IEsquema esquema, DateTime? fecha = null)
        {
            // A date that disagrees with the template's weekday throws instead of returning false.
            // Example: a Monday has DayOfWeek 1, so DiaSemana must be 2.
            if (esquema != null && fecha != null)
            {
                if ((int)((DateTime)fecha).DayOfWeek != esquema.DiaSemana - 1) throw new Exception("La fecha no corresponde al esquema");
            }


            // Nested ifs act as one AND chain. The provider is compared only with the template's
            // first Agendable. A null fecha skips both date bounds, so a dated rule still matches
            // a template checked without a date.
            if ((regla.EspecialidadID == 0 ||
                    esquema.Agenda.Especialidades.Any((e) => e.EntRoleID == regla.EspecialidadID)))
                if (regla.EfectorID == 0 || regla.EfectorID == esquema.Agenda.Agendables.First().EntRoleID)
                    if (regla.SedeID == 0 || regla.SedeID == esquema.Agenda.Sede.EntRoleID)
                        if ((regla.DateFrom == null || fecha == null || regla.DateFrom <= fecha) && (regla.DateTo == null || fecha == null || regla.DateTo >= fecha))
                        {
                            // Without the band flag, a rule that passes the scope checks covers
                            // every day and hour.
                            if (ReglaConFranjaDia(regla))
                            {
                                string diaSemana = dias[esquema.DiaSemana - 1];
                                if (regla.Reglas.ContainsKey("dia-" + diaSemana + "-incluir")
                                    && regla.Reglas["dia-" + diaSemana + "-incluir"].Equals("on"))
                                {
                                    // The weekly pattern (every N weeks, week of the month) can
                                    // only be judged against a concrete date, so a template
                                    // checked without one skips it.
                                    if (fecha != null)
                                    {
                                        if (!FranjaReglaCaeEseDia(regla, diaSemana, ((DateTime)fecha).Date)) return false;
                                    }


                                    // The template's whole span is tested against the band, so
                                    // partial overlap is enough to keep the rule.
                                    if (ReglaConFranjaHora(regla, diaSemana))
                                    {
                                        string franjaHorario = (string)regla.Reglas["dia-" + diaSemana + "-franja"];
                                        if (FranjaReglaNoTocaEsquema(esquema, franjaHorario)) return false;
                                    }
                                }
                                else return false;
                            }

                            return true;
                        }


            return false;

        }


        /// <summary>
        /// Unlike the template overload, the provider may match any of the slot's Agendables. Only
        /// the slot's date, not its time, is compared with DateFrom and DateTo. The band is then
        /// checked against the slot's exact time.
        /// </summary>
        public static bool Alcance(Regla regla, Slot slot)
        {
            if ((slot.Agenda.Especialidades.Any((e) => e.EntRoleID == regla.EspecialidadID) || regla.EspecialidadID == 0))
                if (slot.Agenda.Agendables.Any((a) => a.EntRoleID == regla.EfectorID) || regla.EfectorID == 0)
                    if (slot.Agenda.Sede.EntRoleID == regla.SedeID || regla.SedeID == 0)
                        if ((regla.DateFrom == null || slot.FechaHora.Date >= regla.DateFrom))
                            if ((regla.DateTo == null || slot.FechaHora.Date <= regla.DateTo))
                            {
                                if (ReglaConFranjaDia(regla))
                                {
                                    {
                                        string diaSemana = dias[(int)slot.FechaHora.Date.DayOfWeek];
                                        if (regla.Reglas.ContainsKey("dia-" + diaSemana + "-incluir")
                                            && regla.Reglas["dia-" + diaSemana + "-incluir"].Equals("on"))
                                        {
                                            // A slot passes when it falls in the allowed week
                                            // pattern and its time lies inside that weekday's
                                            // band, both bounds included.
                                            if (!FranjaReglaCaeEseDia(regla, diaSemana, slot.FechaHora.Date)) return false;
                                            if (!ReglaChequearAplicaFechaHora(regla, slot.FechaHora)) return false;
                                        }
                                        else return false;
                                    }
                                }

                                return true;
                            }

            return false;



        }

        /// <summary>
        /// Checks only site and date range; full DateTime values are compared, so time of day
        /// counts against DateTo.
        /// </summary>
        public static bool Alcance(Regla regla, int sedeID, DateTime fecha)
        {
            if (regla.SedeID == 0 || regla.SedeID == sedeID)
                if ((regla.DateFrom == null || regla.DateFrom <= fecha) && (regla.DateTo == null || regla.DateTo >= fecha)) return true;
            return false;
        }

        /// <summary>
        /// Callers read the window length with CalcularDiasVentana, which is why the "ventana-dias"
        /// key must also exist.
        /// </summary>
        public static bool ReglaVentana(Regla regla)
        {
            return regla.Reglas.ContainsKey("ventana")
                    && regla.Reglas["ventana"] != null && (string)regla.Reglas["ventana"] == "on" &&
                     regla.Reglas.ContainsKey("ventana-dias");
        }

        /// <summary>
        /// Same on-flag-plus-value pattern as ReglaVentana: the flag is ignored unless
        /// "cant-sobreturnos" is also present.
        /// </summary>
        public static bool EspecificaSobreturnos(Regla regla)
        {
            return regla.Reglas.ContainsKey("limitar-sobreturnos")
                && regla.Reglas["limitar-sobreturnos"] != null &&
                regla.Reglas["limitar-sobreturnos"].Equals("on") && regla.Reglas.ContainsKey("cant-sobreturnos");
        }

        /// <summary>
        /// Where is deferred, so the predicate runs only when the result is enumerated.
        /// </summary>
        public static IEnumerable<Regla> ReglasCantidadCobertura(IEnumerable<Regla> reglas)
        {
            return reglas.Where(r => CantidadPorCobertura(r));
        }

        public static IEnumerable<Regla> ReglasCantidadPorPaciente(IEnumerable<Regla> reglas)
        {
            return reglas.Where(r => CantidadPorPaciente(r));
        }
        /// <summary>
        /// A rule counts as a per-patient limit when any one of these six filters is set.
        /// </summary>
        public static bool CantidadPorPaciente(Regla regla)
        {
            return regla.TieneFiltro("limitar-turnos-pac")
                    || regla.TieneFiltro("limitar-turnos-pac-esp")
                    || regla.TieneFiltro("distancia-turnos-pac-esp")
                    || regla.TieneFiltro("distancia-turnos-pac-esp-prof")
                    || regla.TieneFiltro("esperar-cambio-prof")
                    || regla.TieneFiltro("limitar-pac-nuevo");
        }

        public static IEnumerable<Regla> ReglasCantidadPrimeraVez(IEnumerable<Regla> reglas)
        {
            return reglas.Where(r => CantidadPrimeraVez(r));
        }
        /// <summary>
        /// The filter alone is not enough; the count key must also exist.
        /// </summary>
        public static bool CantidadPrimeraVez(Regla regla)
        {
            return regla.TieneFiltro("limitar-primeravez")
                    && regla.Reglas.ContainsKey("cant-primeravez");
        }

        public static bool CantidadPorCobertura(Regla regla)
        {
            return regla.TieneFiltro("limitar-turnos-cobertura");
        }



        public static bool ReglaConFranjaDia(Regla regla)
        {
            return regla.Reglas.ContainsKey("franjaDiaHora") && regla.Reglas["franjaDiaHora"].Equals("on");
        }

        public static bool ReglaConFranjaHora(Regla regla, string nombreDia)
        {
            return regla.Reglas.ContainsKey("dia-" + nombreDia + "-franja");
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so "habilitar" and "habilitar-web" are each tested on
        /// their own and either one set to "NO" makes the rule negative.
        /// </summary>
        public static bool ReglaNegativa(Regla regla)
        {
            return regla.Reglas.ContainsKey("habilitar") && regla.Reglas["habilitar"] != null &&
                   regla.Reglas["habilitar"].Equals("NO")
                   || regla.Reglas.ContainsKey("habilitar-web") && regla.Reglas["habilitar-web"] != null &&
                   regla.Reglas["habilitar-web"].Equals("NO");
        }

        public static bool ReglaQueAfectaOferta(Regla regla, string clave)
        {
            return regla.Reglas.ContainsKey(clave) && valoresQueAfectanHabilitacion.Contains(regla.Reglas[clave]);
        }

        /// <summary>
        /// Times are compared as zero-padded "HH:mm" text, which sorts in clock order, and both
        /// bounds are inclusive. Example: with a band "08:00-12:00", 12:00 passes and 12:01 fails.
        /// A weekday with no band always passes. The band must be at least 11 characters long for
        /// the Substring calls.
        /// </summary>
        public static bool ReglaChequearAplicaFechaHora(Regla regla, DateTime fechaHora)
        {
            string diaSemana = dias[(int)fechaHora.DayOfWeek];
            if (ReglaConFranjaHora(regla, diaSemana))
            {
                string franjaHorario = (string)regla.Reglas["dia-" + diaSemana + "-franja"];
                if (fechaHora.ToString("HH:mm").CompareTo(franjaHorario.Substring(6, 5)) > 0 ||
                    fechaHora.ToString("HH:mm").CompareTo(franjaHorario.Substring(0, 5)) < 0) return false;
            }

            return true;
        }

        protected static bool FranjaReglaCaeEseDia(Regla regla, string nombreDia, DateTime fecha)
        {
            // A weekday with no "-opc" setting is treated as not falling on that day.
            if (regla.Reglas.ContainsKey("dia-" + nombreDia + "-opc"))
            {
                string tipotoda = (string)regla.Reglas["dia-" + nombreDia + "-opc"];
                // An option value not listed here leaves the switch without a match and returns
                // true.
                switch (tipotoda)
                {
                    case "TODOS":
                        break;
                    case "CADA" when regla.DateFrom != null && regla.DateFrom != DateTime.MinValue && regla.Reglas.ContainsKey("dia-" + nombreDia + "-semanas") && int.TryParse(regla.Reglas["dia-" + nombreDia + "-semanas"] as string, out int cadaSemanas):

                        DateTime dt = ((DateTime)regla.DateFrom).Date;
                        // Weeks are counted from the first date on or after DateFrom with the same
                        // weekday as fecha. Example: DateFrom is a Wednesday the 3rd and fecha a
                        // Wednesday the 17th, so dif is 0, difference is 14 days and
                        // weekDifference is 2. Every 2 weeks passes, every 3 weeks fails. A weeks
                        // value of 0 throws DivideByZeroException on the modulo.
                        int dif = ((int)fecha.DayOfWeek - (int)(dt.DayOfWeek) + 7) % 7;
                        DateTime closestDateToVar = dt.AddDays(dif);
                        var difference = fecha.Subtract(closestDateToVar);
                        int weekDifference = (difference.Days / 7);
                        if (weekDifference % cadaSemanas > 0) return false;
                        break;

                    case "ORDEN":
                        bool orden1 = regla.Reglas.ContainsKey("dia-" + nombreDia + "-orden1") && (string)regla.Reglas["dia-" + nombreDia + "-orden1"] == "on";
                        bool orden2 = regla.Reglas.ContainsKey("dia-" + nombreDia + "-orden2") && (string)regla.Reglas["dia-" + nombreDia + "-orden2"] == "on";
                        bool orden3 = regla.Reglas.ContainsKey("dia-" + nombreDia + "-orden3") && (string)regla.Reglas["dia-" + nombreDia + "-orden3"] == "on";
                        bool orden4 = regla.Reglas.ContainsKey("dia-" + nombreDia + "-orden4") && (string)regla.Reglas["dia-" + nombreDia + "-orden4"] == "on";
                        bool orden5 = regla.Reglas.ContainsKey("dia-" + nombreDia + "-orden5") && (string)regla.Reglas["dia-" + nombreDia + "-orden5"] == "on";
                        bool ordenUltimo = regla.Reglas.ContainsKey("dia-" + nombreDia + "-ordenU") && (string)regla.Reglas["dia-" + nombreDia + "-ordenU"] == "on";
                        // Days 1 to 7 are week 1, days 8 to 14 are week 2, and so on up to week 5
                        // for days 29 to 31. Example: day 15 gives Truncate(14/7) + 1 = 3.
                        int nroSemana = (int)Math.Truncate((fecha.Day - 1) / (double)7) + 1;
                        // "Last week" means fewer than 7 days remain in the month, so a date can
                        // be both fourth and last week. Example: in a 30-day month, day 24 leaves
                        // 6 and counts as last; day 23 leaves 7 and does not.
                        bool ultimaSemana = ((DateTime.DaysInMonth(fecha.Year, fecha.Month) - fecha.Day) < 7);

                        if (!((nroSemana == 1 && orden1) ||
                        (nroSemana == 2 && orden2) ||
                        (nroSemana == 3 && orden3) ||
                        (nroSemana == 4 && orden4) ||
                        (nroSemana == 5 && orden5) ||
                        (ultimaSemana && ordenUltimo))) return false;
                        break;
                }
            }
            else return false;
            return true;
        }

        public static bool FranjaReglaNoTocaEsquema(IEsquema esquema, string franja)
        {
            // True only when the template starts after the band ends or ends before it starts, so
            // touching endpoints still count as overlap. Example: a 07:00-09:00 template against a
            // "09:00-13:00" band overlaps.
            return esquema.HoraDesde.ToString(@"hh\:mm").CompareTo(franja.Substring(6, 5)) > 0 ||
                   esquema.HoraHasta.ToString(@"hh\:mm").CompareTo(franja.Substring(0, 5)) < 0;
        }


        public static int CalcularDiasVentana(Regla regla)
        {
            try
            {
                // Any failure to read or parse the value (missing, null or non-numeric) is caught
                // and returned as -1.
                return int.Parse((string)regla.Reglas["ventana-dias"]);
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
