/*
 * Works out which scheduling rules (Regla) block an appointment from being offered, and returns
 * them as a set in which an empty result means nothing blocks. Rule-based checks cover the
 * enabling date range, lead time, booking window, patient age and web-only blocking; separate
 * entry points check caps on a patient's appointment count and spacing, and a coverage quota over
 * slots. Candidate rules are nearly always ranked by Peso, heaviest first. In several scans, the
 * first heavy rule that does not block ends the scan, so lighter rules below it are ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;



using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    /// <summary>
    /// Stateless helpers: every member is static and works only on its arguments and the current
    /// clock.
    /// </summary>
    public class ReglasHelpers {

        /// <summary>
        /// Runs the scan separately for rules without coverages and for rules that specify
        /// coverages, then merges the two results. A non-blocking heavy rule in one group therefore
        /// cannot end the weight-ordered scans of the other group.
        /// </summary>
        public static HashSet<Zenmevo.Webfeel.Models.Turnos.Regla> ReglasQueInhabilitan(IEnumerable<Zenmevo.Webfeel.Models.Turnos.Regla> reglas, bool paraWeb, DateTime? fecha = null, DateTime? hasta = null, int edadPaciente = -1) {
            HashSet<Zenmevo.Webfeel.Models.Turnos.Regla> reglasSinCoberturas = CalculaReglasQueInhabilitan(reglas.Where(r => !r.EspecificaCoberturas).ToList(), paraWeb, fecha, hasta, edadPaciente);
            HashSet<Zenmevo.Webfeel.Models.Turnos.Regla> reglasEspecificanCoberturas = CalculaReglasQueInhabilitan(reglas.Where(r => r.EspecificaCoberturas).ToList(), paraWeb, fecha, hasta, edadPaciente);

            reglasSinCoberturas.UnionWith(reglasEspecificanCoberturas);

            return reglasSinCoberturas;

        }

        /// <summary>
        /// Collects blocking rules from one group. Each check below adds to the same set, so a rule
        /// caught by several checks appears once.
        /// </summary>
        protected static HashSet<Zenmevo.Webfeel.Models.Turnos.Regla> CalculaReglasQueInhabilitan(IEnumerable<Zenmevo.Webfeel.Models.Turnos.Regla> reglas, bool paraWeb, DateTime? fecha = null, DateTime? hasta = null, int edadPaciente = -1) {

            // When fecha is null the lifted comparison DateFrom < fecha is false, so no habilitar
            // rule qualifies. TakeWhile keeps heavy "NO" rules until the first rule with any other
            // value, which overrides every lighter rule. For example, with weights 9 "NO", 5 "SI"
            // and 2 "NO", only the rule of weight 9 is kept.
            var reglasAplicables = new HashSet<Zenmevo.Webfeel.Models.Turnos.Regla>(
                                reglas
                                .Where(r => ReglasAlcance.ReglaQueAfectaOferta(r, "habilitar")
                                                        && r.DateFrom < fecha
                                                        && ((r.DateTo == null || hasta == null) || r.DateTo > hasta)
                                )
                                .OrderByDescending(r => r.Peso)
                                .TakeWhile(r => r.Reglas["habilitar"] as string == "NO")
                            );

            if (fecha != null) {

                // Minimum lead time. A rule blocks when the requested day falls before today plus
                // aplazar-dias. For example, with 3 days and today Monday, Wednesday is before
                // Thursday and is blocked. The first valid rule that does not block ends the loop.
                foreach (var r in reglas.Where(r => r.Reglas.ContainsKey("aplazar") && r.Reglas.ContainsKey("aplazar-dias"))
                    .OrderByDescending(r => r.Peso)) {
                    int dias;

                    // Rules whose day count does not parse or is not positive are skipped without
                    // ending the loop.
                    if (int.TryParse(r.Reglas["aplazar-dias"] as string, out dias) && dias > 0) {
                        if (((DateTime)fecha).Date < DateTime.Today.AddDays(dias)) {
                            reglasAplicables.Add(r);
                        } else {
                            break;
                        }
                    }
                }

                // Maximum booking window, the mirror of the lead-time check: a rule blocks when
                // the date lies beyond today plus its window. For example, with a window of 30
                // days, a date 40 days out is blocked.
                foreach (var r in reglas.Where(r => ReglasAlcance.ReglaVentana(r)).OrderByDescending(r => r.Peso)) {
                    int dias = ReglasAlcance.CalcularDiasVentana(r);

                    if (dias > 0) {
                        if (((DateTime)fecha).Date > DateTime.Today.AddDays(dias)) {
                            reglasAplicables.Add(r);
                        } else {
                            break;
                        }
                    }
                }
            }


            // A negative edadPaciente, the default, skips the age checks entirely.
            if (edadPaciente > -1) {

                foreach (var r in reglas.Where(r => 
                    r.Reglas.ContainsKey("limitarEdad") && 
                    r.Reglas["limitarEdad"] != null && 
                    r.Reglas["limitarEdad"].Equals("on") &&
                    (r.Reglas.ContainsKey("limitarEdadDesde") || r.Reglas.ContainsKey("limitarEdadHasta"))
                    ).OrderByDescending(r => r.Peso)) {
                    int edadDesde = -1;
                    int edadHasta = -1;

                    // The lower bound is tested first, so a rule that has both bounds blocks
                    // through whichever one the age breaks. For example, with limits of 18 to 65,
                    // age 10 is blocked by the lower bound and age 70 by the upper bound. An age
                    // within range ends the loop.
                    if (r.Reglas.ContainsKey("limitarEdadDesde") && int.TryParse((string)r.Reglas["limitarEdadDesde"], out edadDesde) && edadPaciente < edadDesde) {
                        reglasAplicables.Add(r);
                    }
                    else if (r.Reglas.ContainsKey("limitarEdadHasta") && int.TryParse((string)r.Reglas["limitarEdadHasta"], out edadHasta) && edadPaciente > edadHasta) {
                        reglasAplicables.Add(r);
                    }
                    else break;
                }
            }

            // Web-only blocking uses the same stop-at-first-non-"NO" ordering as the habilitar
            // rule. It is evaluated only when paraWeb is set.
            if (paraWeb) {


                var reglasNoPueden = reglas.Where(r => ReglasAlcance.ReglaQueAfectaOferta(r, "habilitar-web"))
                                    .OrderByDescending(r => r.Peso)
                                    .TakeWhile(r => r.Reglas["habilitar-web"].Equals("NO")
                                );

                reglasAplicables.UnionWith(reglasNoPueden);
            }

            return reglasAplicables;
        }

        /// <summary>
        /// Checks the patient's own appointment history against count and spacing rules. For each
        /// rule type only the heaviest rule is considered, and a rule is skipped if its count value
        /// does not parse.
        /// </summary>
        public static HashSet<Zenmevo.Webfeel.Models.Turnos.Regla> ReglasCantidadPacienteQueInhabilitan(
            IEnumerable<Zenmevo.Webfeel.Models.Turnos.Regla> reglasPaciente, 
            DateTime fechaTurno, 
            int Especialidad, int Agendable, int rolPaciente, 
            IEnumerable<Cita> turnosPaciente
        ) {
            var relasPorCantidad = new HashSet<Zenmevo.Webfeel.Models.Turnos.Regla>();

            // Future appointments combine Fecha with Hora and compare the result against the
            // current moment, so an earlier slot on today's date no longer counts.
            var turnosFuturosPaciente = turnosPaciente.Where(c => (c.Fecha.Add(c.Hora) >= DateTime.Now)).ToList();

            var regla = reglasPaciente.Where(r => r.TieneFiltro("limitar-turnos-pac")).OrderByDescending(r => r.Peso).FirstOrDefault();
            int cantidadMaxima;

            if ((regla != null) && int.TryParse(regla.Reglas["limitar-turnos-pac-cant"] as string, out cantidadMaxima)) {

                // Reaching the cap blocks the new appointment. For example, with a cap of 2 and 2
                // future appointments, the count of 2 is at least 2, so it blocks.
                if (turnosFuturosPaciente.Count >= cantidadMaxima) {
                    relasPorCantidad.Add(regla);
                }
            }

            var reglaEsp = reglasPaciente.Where(r => r.TieneFiltro("limitar-turnos-pac-esp")).OrderByDescending(r => r.Peso).FirstOrDefault();

            if (reglaEsp != null && int.TryParse(reglaEsp.Reglas["limitar-turnos-pac-esp-cant"] as string, out cantidadMaxima)) {
                
                var turnosEnLaEspecialidad = turnosFuturosPaciente.Where(t => (t.Especialidad != null && t.Especialidad.EntRoleID == Especialidad));

                if (turnosEnLaEspecialidad.Count() >= cantidadMaxima) {
                    relasPorCantidad.Add(reglaEsp);
                }

            }


            var reglaCantidadPorEspecialidad = reglasPaciente.Where(r => r.TieneFiltro("distancia-turnos-pac-esp")).OrderByDescending(r => r.Peso).FirstOrDefault();
            
            if(reglaCantidadPorEspecialidad != null && int.TryParse(reglaCantidadPorEspecialidad.Reglas["distancia-turnos-pac-esp-cant"] as string, out cantidadMaxima)) {

                // Unlike the count caps, the spacing checks look at all of the patient's
                // appointments, past and future. For example, with 7 days and an existing
                // appointment in the specialty 5 days from fechaTurno, the difference of 5 is
                // under 7, so it blocks.
                if (turnosPaciente != null && turnosPaciente.Any(
                    t => (t.Especialidad != null && t.Especialidad.EntRoleID == Especialidad) &&
                         Math.Abs(t.Fecha.Subtract(fechaTurno.Date).Days) < cantidadMaxima)) {

                    relasPorCantidad.Add(reglaCantidadPorEspecialidad);

                }
            }

            var reglaNoPuede = reglasPaciente.Where(r => r.TieneFiltro("distancia-turnos-pac-esp-prof")).OrderByDescending(r => r.Peso).FirstOrDefault();
            
            if(reglaNoPuede != null && int.TryParse(reglaNoPuede.Reglas["distancia-turnos-pac-esp-prof-cant"] as string, out cantidadMaxima)) {

                // Same spacing test, narrowed to appointments whose agenda's first agendable
                // matches the requested one.
                if (turnosPaciente != null && turnosPaciente.Any(
                    t => (t.Especialidad != null && t.Especialidad.EntRoleID == Especialidad) &&
                         (t.Agenda.Agendables.First().EntRoleID == Agendable) &&
                         Math.Abs(t.Fecha.Subtract(fechaTurno.Date).Days) < cantidadMaxima)) {

                    relasPorCantidad.Add(reglaNoPuede);

                }
                    
            }

            var reglaNoPuedeEsperar = reglasPaciente.Where(r => r.TieneFiltro("esperar-cambio-prof")).OrderByDescending(r => r.Peso).FirstOrDefault();

            int diasEsperarCambioProf;

            if (reglaNoPuedeEsperar != null && int.TryParse(reglaNoPuedeEsperar.Reglas["esperar-cambio-prof-cant"] as string, out diasEsperarCambioProf)) {

                // Takes the latest-dated appointment in the specialty within the last N days,
                // including future ones. If that appointment is with a different first agendable,
                // the patient must wait before changing professional.
                var ultimoTurno = turnosPaciente
                                    .Where(t => (t.Especialidad != null && t.Especialidad.EntRoleID == Especialidad) && (t.Fecha > DateTime.Today.AddDays(diasEsperarCambioProf * -1)))
                                    .OrderByDescending(t => t.Fecha).FirstOrDefault();

                if (ultimoTurno != null && ultimoTurno.Agenda.Agendables.First().EntRoleID != Agendable) {

                    relasPorCantidad.Add(reglaNoPuedeEsperar);
                }
            }

            // The new-patient cap applies only to patients with the PacienteTemporario role and
            // counts all their future appointments.
            if (rolPaciente == (int)Zenmevo.Webfeel.Models.Enums.Roles.PacienteTemporario) {
                var reglaPuedeDepende = reglasPaciente.Where(r => r.TieneFiltro("limitar-pac-nuevo")).OrderByDescending(r => r.Peso).FirstOrDefault();
                
                if ((reglaPuedeDepende != null) && int.TryParse(reglaPuedeDepende.Reglas["limitar-pac-nuevo-cant"] as string, out cantidadMaxima)) {

                    if (turnosFuturosPaciente.Count >= cantidadMaxima) {
                        relasPorCantidad.Add(reglaPuedeDepende);
                    }
                }
                
            }

            return relasPorCantidad;
        }

        /// <summary>
        /// Applies a coverage quota. The heaviest limitar-turnos-cobertura rule limits how many of
        /// the given slots may exist at its sede, and also within its specialty when EspecialidadID
        /// is positive. No rule, or a count that does not parse, yields an empty set.
        /// </summary>
        public static HashSet<Zenmevo.Webfeel.Models.Turnos.Regla> ReglasCantidadCoberturaQueInhabilitan(
            IEnumerable<Zenmevo.Webfeel.Models.Turnos.Regla> reglas, IEnumerable<Slot> turnosPorCobertura) {

            var relasPorCantidadCobertura = new HashSet<Zenmevo.Webfeel.Models.Turnos.Regla>();

            var reglaCantidad = reglas.Where(r => r.TieneFiltro("limitar-turnos-cobertura")).OrderByDescending(r => r.Peso).FirstOrDefault();

            if (reglaCantidad == null) {
                return relasPorCantidadCobertura;
            }


            // These filters are deferred and are evaluated once, by Count() below.
            turnosPorCobertura = turnosPorCobertura.Where(t => t.Agenda.Sede.EntRoleID == reglaCantidad.SedeID);

            if (reglaCantidad.EspecialidadID > 0) {
                turnosPorCobertura = turnosPorCobertura.Where(t => t.Agenda.Especialidades.First().EntRoleID == reglaCantidad.EspecialidadID);
            }

            int cantidadMaxima;

            if (!int.TryParse(reglaCantidad.Reglas["limitar-turnos-cobertura-cant"] as string, out cantidadMaxima)) {
                return relasPorCantidadCobertura;
            }

            // Reaching the quota blocks. For example, a quota of 10 with 10 matching slots blocks.
            if (turnosPorCobertura.Count() >= cantidadMaxima) {
                relasPorCantidadCobertura.Add(reglaCantidad);
            }

            return relasPorCantidadCobertura;
        }
    }
}
