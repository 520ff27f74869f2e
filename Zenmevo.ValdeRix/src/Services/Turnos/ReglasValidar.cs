/*
 * Decides which booking rules block a schedule block (AgendaEsquema) or a single slot, and
 * disables each affected specialty on that object as a side effect. Both methods walk the agenda's
 * specialties and keep the rules that are general (EspecialidadID 0) or belong to that specialty.
 * They then merge three kinds of blocking rules: general ones from
 * ReglasHelpers.ReglasQueInhabilitan, per-patient quantity limits and per-coverage daily quantity
 * limits. The returned set gathers the blocking rules of all specialties.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    public class ReglasValidar
    {
        public static HashSet<Regla> ValidarEsquema(AgendaEsquema esquema, IEnumerable<Regla> reglasEsquema, DateTime? fecha, Paciente paciente, IEnumerable<Cita> turnosPaciente, IEnumerable<Slot> turnosPorCobertura, bool paraWeb, DateTime? hasta = null)
        {
            var reglasInvalidas = new HashSet<Regla>();
            // DiaSemana is 1-based, so 1 maps to dias[0]; BuscarEsquema builds it as DayOfWeek +
            // 1, which makes Sunday 1.
            var nombreDia = ReglasAlcance.dias[esquema.DiaSemana - 1];
            // A rule is dropped only when all four tests hold: it is negative, it is restricted by
            // day, it has an hour band for this day, and that band does not touch the schema.
            // Because of short-circuiting, the "dia-<day>-franja" entry is read and cast only for
            // rules that passed the first three tests.
            var reglasRelevantes = reglasEsquema.Where(r => !ReglasAlcance.ReglaNegativa(r) || !ReglasAlcance.ReglaConFranjaDia(r) || !ReglasAlcance.ReglaConFranjaHora(r, nombreDia)
                                                             || !ReglasAlcance.FranjaReglaNoTocaEsquema(esquema, (string)r.Reglas["dia-" + nombreDia + "-franja"]));

            foreach (var especialidad in esquema.Agenda.Especialidades)
            {
                var reglasRelevantesEspecialidad = reglasRelevantes.Where(r => r.EspecialidadID == 0 || (r.EspecialidadID == especialidad.EntRoleID));
                // Without a patient, age is passed as -1.
                var reglasEsquemaInvalidas = ReglasHelpers.ReglasQueInhabilitan(reglasRelevantesEspecialidad, paraWeb, fecha, hasta, paciente?.Edad ?? -1);
                reglasInvalidas.UnionWith(reglasEsquemaInvalidas);

                var reglasCantidadPorPacienteInvalidas = new HashSet<Regla>();
                // Per-patient limits need a patient, that patient's appointments and a date; if
                // any of them is missing, the check is skipped.
                if (paciente != null && turnosPaciente != null && fecha.HasValue)
                {
                    var reglasCantidadPorPaciente = ReglasAlcance.ReglasCantidadPorPaciente(reglasRelevantesEspecialidad);
                    if (reglasCantidadPorPaciente.Any())
                    {
                        // The agendable is taken from the first entry, so the agenda needs at
                        // least one; First throws otherwise.
                        reglasCantidadPorPacienteInvalidas = ReglasHelpers.ReglasCantidadPacienteQueInhabilitan(reglasCantidadPorPaciente, fecha.Value, especialidad.EntRoleID, esquema.Agenda.Agendables.First().EntRoleID, paciente.RoleID, turnosPaciente);
                        reglasEsquemaInvalidas.UnionWith(reglasCantidadPorPacienteInvalidas);
                    }
                }

                if (turnosPorCobertura != null && fecha.HasValue)
                {
                    var reglasCantidadPorCobertura = ReglasAlcance.ReglasCantidadCobertura(reglasRelevantesEspecialidad);
                    if (reglasCantidadPorCobertura.Any())
                    {
                        // Coverage counts are compared only against appointments on the same
                        // calendar day as fecha, and the time of day is ignored.
                        var turnosPorCoberturaHoy = turnosPorCobertura.Where(t => t.FechaHora.Date == fecha.Value.Date);
                        var reglasCantidadPorCoberturaInvalidas = ReglasHelpers.ReglasCantidadCoberturaQueInhabilitan(reglasCantidadPorCobertura, turnosPorCoberturaHoy);
                        reglasEsquemaInvalidas.UnionWith(reglasCantidadPorCoberturaInvalidas);
                    }
                }

                // A blocking rule of any of the three kinds disables this specialty on the schema.
                // The same rule can be added once per specialty, but the set keeps it once.
                if (reglasEsquemaInvalidas.Any())
                {
                    esquema.InhabilitarEspecialidad(especialidad.EntRoleID);
                    reglasInvalidas.UnionWith(reglasEsquemaInvalidas);
                }
            }

            return reglasInvalidas;
        }

        /// <summary>
        /// Follows the same per-specialty flow as ValidarEsquema, but for one slot. Rules are not
        /// pre-filtered by hour band, and the slot's own date and time are the reference, with no
        /// end date. The quantity checks run whenever their inputs are non-null, even when there
        /// are no quantity rules.
        /// </summary>
        public static HashSet<Regla> ValidarSlot(Slot slot, IEnumerable<Regla> reglas, Paciente paciente, IEnumerable<Cita> turnosPaciente, IEnumerable<Slot> turnosPorCobertura, bool paraWeb)
        {

            var reglasInvalidas = new HashSet<Regla>();
            foreach (var especialidad in slot.Agenda.Especialidades)
            {
                var reglasRelevantes = reglas.Where(r => r.EspecialidadID == 0 || (r.EspecialidadID == especialidad.EntRoleID));
                var reglasSlotQueInhabilitan = ReglasHelpers.ReglasQueInhabilitan(reglasRelevantes, paraWeb, slot.FechaHora, null, paciente?.Edad ?? -1);
                reglasInvalidas.UnionWith(reglasSlotQueInhabilitan);

                if (paciente != null && turnosPaciente != null)
                {
                    var reglasCantidadPorPaciente = ReglasHelpers.ReglasCantidadPacienteQueInhabilitan(ReglasAlcance.ReglasCantidadPorPaciente(reglasRelevantes), slot.FechaHora, especialidad.EntRoleID, slot.Agenda.Agendables.First().EntRoleID, paciente.RoleID, turnosPaciente);
                    reglasSlotQueInhabilitan.UnionWith(reglasCantidadPorPaciente);
                }

                if (turnosPorCobertura != null)
                {
                    // Only coverage appointments on the slot's calendar day count.
                    var turnosPorCoberturaHoy = turnosPorCobertura.Where(t => t.FechaHora.Date == slot.FechaHora.Date);
                    var reglasCantidadPorCobertura = ReglasHelpers.ReglasCantidadCoberturaQueInhabilitan(ReglasAlcance.ReglasCantidadCobertura(reglasRelevantes), turnosPorCoberturaHoy);
                    reglasSlotQueInhabilitan.UnionWith(reglasCantidadPorCobertura);
                }

                if (reglasSlotQueInhabilitan.Any())
                {
                    slot.InhabilitarEspecialidad(especialidad.EntRoleID);
                    reglasInvalidas.UnionWith(reglasSlotQueInhabilitan);
                }
            }

            return reglasInvalidas;
        }
    }
}
