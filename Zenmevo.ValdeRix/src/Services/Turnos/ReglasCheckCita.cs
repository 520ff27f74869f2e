/*
 * Checks an appointment against the scheduling rules that apply to it and records which rules
 * blocked it. ApruebaReglas keeps only the rules in scope for the appointment. It queries the
 * patient's and coverage's other appointments only when some in-scope rule counts them, then runs
 * slot validation. Next it applies daily caps on walk-in, first-visit and overbooked appointments
 * and the time-window checks for overbooks, stopping at the first check that fails. GetReglasCita
 * reloads a stored appointment with its agenda, schema, rules and breaks, then uses either an
 * external schema check or local schema, custom and slot checks. Both fill a set of applied rules
 * in place; GetReglasCita also returns the displayable rules that did not apply.
 */
namespace Zenmevo.ValdeRix.Services.Turnos
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Zenmevo.ValdeRix.CustomComponents;
    using Zenmevo.ValdeRix.ExternalIO.Services;
    using Zenmevo.ValdeRix.Repositories;
    using Zenmevo.Webfeel.IO.Turnos;
    using Zenmevo.Webfeel.Models;
    using Zenmevo.Webfeel.Models.Turnos;
    using Zenmevo.Webfeel.Models.Turnos.DTOs;

    /// <summary>
    /// Every query here goes through the inherited database context, so all reads share its
    /// connection and transaction.
    /// </summary>
    public class ReglasCheckCita : ServiceWithDbContext
    {
        public ReglasCheckCita(DBContext dBContext)
            : base(dBContext)
        {
        }

        /// <summary>
        /// Returns true only when no check fails. On the first failure it adds the blocking rule,
        /// or a message-only rule built here, to reglasAplicadas and returns false. Rules returned
        /// by slot validation are merged into reglasAplicadas but do not by themselves make the
        /// result false. idCitaTransferida is excluded from the daily counts, so an appointment
        /// being moved does not count against its own limits.
        /// </summary>
        public bool ApruebaReglas(
            IEnumerable<Regla> reglas,
            HashSet<Regla> reglasAplicadas,
            Cita cita,
            int? idCitaTransferida = null,
            bool paraWeb = false)
        {
            var CitasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            // A null or empty patient list means no patient, and 0 is passed as the patient id in
            // the scope check. SingleOrDefault throws if there is more than one patient, and
            // Single throws unless there is exactly one prestacion.
            var Paciente = cita.Pacientes?.SingleOrDefault();
            var Cobertura = cita.Prestaciones.Single().Cobertura;
            var Plan = cita.Prestaciones.Single().Plan;

            var reglasAlcanceCita = reglas
                .Where(r =>
                    ReglasAlcance.ChequearAplica(
                        regla: r,
                        paciente: Paciente?.EntRoleID ?? 0,
                        cobertura: Cobertura.EntRoleID,
                        plan: Plan.EntRoleID) &&
                    ReglasAlcance.Alcance(r, cita))
                .ToList();

            // Stays null unless there is a patient and some in-scope rule limits counts per
            // patient, so the query runs only when needed. The appointment itself is removed from
            // the result by ID.
            List<Cita> citasPaciente = null;

            if (Paciente != null)
            {
                if (reglasAlcanceCita.Any(r => ReglasAlcance.CantidadPorPaciente(r)))
                {
                    citasPaciente = CitasIO.Get(new CriterioBuscaCitasDTO()
                    {
                        idPaciente = Paciente.EntRoleID,
                        excluirEstadosCita = Cita.EstadosCitasUnicas
                    }, false).Where(c => c.ID != cita.ID).ToList();
                }
            }

            IEnumerable<Cita> citasCobertura = null;

            // Coverage appointments are taken from Fecha up to one millisecond before the next
            // day. For example, Fecha at 00:00 gives 00:00:00.000 to 23:59:59.999.
            if (reglasAlcanceCita.Any(r => ReglasAlcance.CantidadPorCobertura(r)))
            {
                citasCobertura = CitasIO.Get(new CriterioBuscaCitasDTO()
                {
                    excluirCita = idCitaTransferida,
                    Cobertura = Cobertura.EntityID,
                    desde = cita.Fecha,
                    hasta = cita.Fecha.AddDays(1).AddMilliseconds(-1),
                    excluirEstadosCita = Cita.EstadosCitasUnicas
                }, false);
            }

            var reglasAplicadasCitaDummy = ReglasValidar.ValidarSlot(cita, reglasAlcanceCita, Paciente, citasPaciente, citasCobertura, paraWeb);
            reglasAplicadas.UnionWith(reglasAplicadasCitaDummy);
            // Runs after slot validation, so the slot rules are already recorded. An appointment
            // with no enabled specialties is rejected without adding a rule of its own.
            if (!cita.EspecialidadesHabilitadas.Any())
            {
                return false;
            }

            var dbAgendaDiaria = new AgendaDiariaService(_dbContext);
            // The day's agenda supplies the regular slots and the schemas that the overbook checks
            // below need.
            var AgendaDiaria = dbAgendaDiaria.GetAgendaDiaria(cita.Agenda.ID, cita.Fecha, null);

            if (cita.Espontanea)
            {
                // When several rules limit walk-ins, the one with the highest Peso decides.
                var reglaEspontanea = reglasAlcanceCita
                    .Where(r => r.TieneFiltro("limitar-espontanea") && r.Reglas.ContainsKey("cant-espontanea"))
                    .OrderByDescending(r => r.Peso)
                    .FirstOrDefault();
                int cantEspontaneas;
                // The limit is read with 'as string', so a non-string or non-numeric value skips
                // the cap instead of failing.
                if (reglaEspontanea != null && int.TryParse(reglaEspontanea.Reglas["cant-espontanea"] as string, out cantEspontaneas))
                {
                    // Counts this agenda's non-overbook walk-ins on the same day. For example, a
                    // limit of 3 with 3 already booked gives 3 >= 3, and the appointment is
                    // rejected.
                    if (CitasIO.GetCount(new CriterioBuscaCitasDTO()
                    {
                        excluirCita = idCitaTransferida,
                        idAgenda = cita.Agenda.ID,
                        desde = cita.Fecha,
                        hasta = cita.Fecha.AddDays(1).AddMilliseconds(-1),
                        demandaEspontanea = true,
                        sobreturno = false,
                        excluirEstadosCita = Cita.EstadosCitasUnicas
                    }) >= cantEspontaneas)
                    {
                        reglasAplicadas.Add(reglaEspontanea);
                        return false;
                    }
                }
            }
            if (cita.PrimeraVez)
            {
                // The highest-Peso first-visit rule decides. Unlike the walk-in count, no overbook
                // filter is set, so first-visit overbooks also count toward this limit.
                var reglaPrimeraVez = reglasAlcanceCita
                    .Where(r => r.TieneFiltro("limitar-primeravez") && r.Reglas.ContainsKey("cant-primeravez"))
                    .OrderByDescending(r => r.Peso)
                    .FirstOrDefault();
                int cantPrimeras;
                if ((reglaPrimeraVez != null) && int.TryParse(reglaPrimeraVez.Reglas["cant-primeravez"] as string, out cantPrimeras))
                {
                    if (CitasIO.GetCount(new CriterioBuscaCitasDTO()
                    {
                        excluirCita = idCitaTransferida,
                        idAgenda = cita.Agenda.ID,
                        desde = cita.Fecha,
                        hasta = cita.Fecha.AddDays(1).AddMilliseconds(-1),
                        primeraVez = true,
                        excluirEstadosCita = Cita.EstadosCitasUnicas
                    }) >= cantPrimeras)
                    {
                        reglasAplicadas.Add(reglaPrimeraVez);
                        return false;
                    }
                }
            }
            if (cita.Sobreturno)
            {
                // An overbook may not start at the same time as any regular slot of the day.
                foreach (var b in AgendaDiaria.Slots)
                {
                    if (b.Hora == cita.Hora)
                    {
                        reglasAplicadas.Add(new Regla { Mensaje = Textos.SobreTurnoEnHorarioDeTurno });

                        // sobreturno con misma hora que turno
                        return false;
                    }
                }
                // An overbook outside the schema's hours needs extra permission: a rule in scope
                // whose "st-fuera-horario" value equals "on".
                if (!(cita.Esquema.HoraDesde <= cita.Hora && cita.Esquema.HoraHasta >= cita.Hora))
                {
                    var existeReglaFueraHorario = reglasAlcanceCita.Any(regla => regla.Reglas.ContainsKey("st-fuera-horario") && regla.Reglas["st-fuera-horario"].Equals("on"));
                    if (!existeReglaFueraHorario)
                    {
                        reglasAplicadas.Add(new Regla { Mensaje = Textos.SobreTurnoFueraDeEsquema });
                        return false;
                    }
                    // The highest-Peso rule that has both tolerance keys sets how many minutes
                    // before the start or after the end are allowed.
                    var reglasAlusiva = reglasAlcanceCita.Where(regla => regla.Reglas.ContainsKey("st-mins-despues")
                                                                         && regla.Reglas.ContainsKey("st-mins-antes"))
                                                                         .OrderByDescending(regla => regla.Peso);
                    if (reglasAlusiva.Any())
                    {
                        var reglaAlusiva = reglasAlusiva.FirstOrDefault();
                        if (cita.Esquema.HoraHasta < cita.Hora)
                        {
                            // For example, with a schema end of 12:00, an appointment at 12:45 and
                            // a limit of 30, the 45 minutes exceed 30 and the appointment is
                            // rejected.
                            var minutos = Convert.ToDouble(reglaAlusiva.Reglas["st-mins-despues"]);
                            if (minutos < Math.Abs((cita.Esquema.HoraHasta - cita.Hora).TotalMinutes))
                            {
                                reglasAplicadas.Add(new Regla { Mensaje = Textos.SobreTurnoExcedeMinutosPosterior });
                                return false;
                            }
                        }
                        if (cita.Esquema.HoraDesde > cita.Hora)
                        {
                            var minutos = Convert.ToDouble(reglaAlusiva.Reglas["st-mins-antes"]);
                            // For example, with a schema start of 08:00, an appointment at 07:40
                            // and a limit of 30, the 20 minutes are within the limit and the check
                            // passes.
                            if (minutos < Math.Abs((cita.Esquema.HoraDesde - cita.Hora).TotalMinutes))
                            {
                                reglasAplicadas.Add(new Regla { Mensaje = Textos.SobreTurnoExcedeMinutosPrevios });
                                return false;
                            }
                        }
                    }
                    else
                    {
                        // Without a tolerance rule, any overbook before the schema start is
                        // rejected.
                        if (cita.Esquema.HoraDesde > cita.Hora)
                        {
                            reglasAplicadas.Add(new Regla { Mensaje = Textos.SobreTurnoExcedePredeterminadoPrevio });
                            return false;
                        }
                        // After the end, the overbook is rejected when it is more than 120 minutes
                        // past HoraHasta and at least one in-scope rule exists.
                        if (cita.Esquema.HoraHasta < cita.Hora && reglasAlcanceCita.Any(regla => 120 < Math.Abs((cita.Esquema.HoraHasta - cita.Hora).TotalMinutes)))
                        {
                            reglasAplicadas.Add(new Regla { Mensaje = Textos.SobreTurnoExcedePredeterminadoPosterior });
                            return false;
                        }
                    }
                }
                //limite diario
                var dCantSobreturnos = -1;
                // The schema's own overbook count takes precedence over any rule. A value of -1
                // means no limit, and 0 blocks every overbook because the count is always at least
                // 0.
                Regla reglaSobreturno = null;
                if (cita.Esquema.Sobreturnos != null)
                {
                    dCantSobreturnos = cita.Esquema.Sobreturnos.Value;
                }
                else
                {
                    reglaSobreturno = reglasAlcanceCita
                        .Where(r => r.TieneFiltro("limitar-sobreturnos") && r.Reglas.ContainsKey("cant-sobreturnos"))
                        .OrderByDescending(r => r.Peso)
                        .FirstOrDefault();
                    // A missing rule or a non-numeric value leaves the cap at -1, which means no
                    // limit.
                    if (reglaSobreturno == null || !int.TryParse((string)reglaSobreturno.Reglas["cant-sobreturnos"], out dCantSobreturnos))
                    {
                        dCantSobreturnos = -1;
                    }
                }
                if (dCantSobreturnos > -1)
                {
                    DateTime desde = cita.Fecha, hasta = cita.Fecha.AddDays(1).AddMilliseconds(-1);
                    // With several schemas in the day, the count window shrinks to the current
                    // schema's span, from its start to one second before the next schema starts.
                    // For example, with schemas at 08:00, 14:30 and 19:00, an appointment in the
                    // 14:30 schema counts overbooks from 14:30:00 to 18:59:59.
                    if (AgendaDiaria.Esquemas.Count() > 1)
                    {
                        // If the current schema is not found in the list, the index stays 0 and
                        // the first schema's window is used.
                        int idxCurrEsq = 0;
                        var arrEsquemas = AgendaDiaria.Esquemas.OrderBy(e => e.HoraDesde).ToArray();
                        for (var i = 0; i < arrEsquemas.Length; i++)
                            if (arrEsquemas[i].ID == cita.Esquema.ID)
                                idxCurrEsq = i;

                        TimeSpan ts1 = new TimeSpan(0, 0, 0), ts2 = new TimeSpan(23, 59, 59);

                        // The first schema's window starts at midnight, so overbooks earlier in
                        // the day count toward it.
                        if (idxCurrEsq == 0)
                        {
                            ts1 = new TimeSpan(0, 0, 0);
                            ts2 = arrEsquemas[idxCurrEsq + 1].HoraDesde.Add(new TimeSpan(0, 0, -1));
                        }
                        else if (arrEsquemas.Length == (idxCurrEsq + 1))
                        {
                            // The last schema's window runs to 23:59:59.
                            ts1 = arrEsquemas[idxCurrEsq].HoraDesde;
                            ts2 = new TimeSpan(23, 59, 59);
                        }
                        else if (arrEsquemas.Length > (idxCurrEsq + 1))
                        {
                            ts1 = arrEsquemas[idxCurrEsq].HoraDesde;
                            ts2 = arrEsquemas[idxCurrEsq + 1].HoraDesde.Add(new TimeSpan(0, 0, -1));
                        }

                        // The full start time is used; for example, a schedule starting at 14:30
                        // counts from 14:30.
                        desde = cita.Fecha.AddHours(ts1.Hours).AddMinutes(ts1.Minutes).AddSeconds(ts1.Seconds);
                        hasta = cita.Fecha.AddHours(ts2.Hours).AddMinutes(ts2.Minutes).AddSeconds(ts2.Seconds);
                    }
                    var countSobreturnos = CitasIO.GetCount(new CriterioBuscaCitasDTO()
                    {
                        excluirCita = idCitaTransferida,
                        idAgenda = cita.Agenda.ID,
                        desde = desde,
                        hasta = hasta,
                        sobreturno = true,
                        excluirEstadosCita = Cita.EstadosCitasUnicas
                    });
                    // The cap is reached when the existing count equals the limit. For example, a
                    // limit of 2 with 2 overbooks booked gives 2 >= 2, and the appointment is
                    // rejected.
                    if (countSobreturnos >= dCantSobreturnos)
                    {
                        // A cap taken from the schema has no rule, so a blank one carries the
                        // message. A rule with an empty message gets the generated text set on the
                        // rule object itself.
                        reglaSobreturno = reglaSobreturno ?? new Regla();
                        if (string.IsNullOrWhiteSpace(reglaSobreturno.Mensaje))
                        {
                            reglaSobreturno.Mensaje = $"Se excede la cantidad máxima permitida de sobreturnos: {dCantSobreturnos}";
                        }
                        reglasAplicadas.Add(reglaSobreturno);
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Loads the stored appointment and evaluates the rules against it. coberturaID and planID,
        /// when given, replace the prestacion's own coverage and plan.
        /// </summary>
        public ReglasCitaDTO GetReglasCita
            (
                int CitaID,
                int? coberturaID = null,
                int? planID = null,
                bool useCollate = false
            )
        {
            var repo = new WebfeelRepository(_dbContext);

            Cita cita = repo.Turnos.Citas.Get(CitaID, TraerDatos.Descripciones, useCollate);
            // First throws if the appointment has no patient or no prestacion.
            var Paciente = cita.Pacientes.First();
            var Prestacion = cita.Prestaciones.First();

            Cobertura Cobertura = coberturaID != null ? repo.Coberturas.Get(coberturaID.Value) : Prestacion.Cobertura;
            Plan Plan = planID != null ? repo.Planes.Get(planID.Value) : Prestacion.Plan;
            Agenda agenda = repo.Agendas.GetByID(cita.AgendaId);
            // The schema is taken from the agenda's list and linked back to that agenda before it
            // is wrapped for the day. The cast requires the concrete type to be Esquema.
            IEsquema esquema = agenda.Esquemas.Single(x => x.ID == cita.Esquema.ID);
            ((Esquema)esquema).Agenda = agenda;
            Agendable agendable = agenda.Agendables.Single();
            Especialidad Especialidad = cita.Especialidad;
            Sede sede = agenda.Sede;
            Empresa Empresa = repo.EmpresaSedes.GetBySede(agenda.Sede.EntRoleID, useCollate).Single();
            // Rules are searched by agendable, specialty and site for the appointment's date, then
            // filtered by scope, including the prestacion.
            IEnumerable<Regla> reglas = repo.Turnos.Reglas.Search(agendable.EntRoleID, Especialidad.EntRoleID, sede.EntRoleID, cita.Fecha, cita.Fecha)
                .Where(r =>
                        ReglasAlcance.ChequearAplica(
                            regla: r,
                            paciente: Paciente.EntRoleID,
                            cobertura: Cobertura.EntRoleID,
                            plan: Plan.EntRoleID,
                            prestacion: Prestacion.Prestacion.EntityID)
                        );

            var AgendaEsquemaDia = new AgendaEsquemaDia(esquema);
            // Breaks are limited to the site's company and to those that affect this day's schema;
            // only the custom rule below uses them.
            IEnumerable<Receso> recesos = repo.Turnos.Recesos.Search(agendable.EntRoleID, Especialidad.EntRoleID, sede.EntRoleID, cita.Fecha, cita.Fecha, new List<string> { Empresa.EntityID }, useCollate)
                .Where(r => r.AfectaEsquema(AgendaEsquemaDia));

            var citasPaciente = new HashSet<Cita>();
            // Loaded only when there are per-patient count rules; these appointments feed the slot
            // check at the end.
            if (Paciente != null && ReglasAlcance.ReglasCantidadPorPaciente(reglas).Any())
            {
                citasPaciente = new HashSet<Cita>(repo.Turnos.Citas.GetCitasFiltered(
                    new CriterioBuscaCitasDTO()
                    {
                        idPaciente = Paciente.EntRoleID,
                        excluirEstadosCita = Cita.EstadosCitasUnicas
                    }
                ));
            }
            var citasCobertura = new HashSet<Cita>();
            if (Cobertura != null && ReglasAlcance.ReglasCantidadCobertura(reglas).Any())
            {
                citasCobertura = new HashSet<Cita>(repo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO()
                {
                    Cobertura = Cobertura.EntityID,
                    desde = cita.Fecha,
                    hasta = cita.Fecha,
                    excluirEstadosCita = Cita.EstadosCitasUnicas
                }));
            }

            var reglasAplicadas = new HashSet<Regla>();

            // Rules whose scope matches the day schema and date; both the schema check and the
            // custom rule work on this set.
            var reglasAlcanceSlot = new HashSet<Regla>(reglas.Where(r => ReglasAlcance.Alcance(r, AgendaEsquemaDia, cita.Fecha)).ToList());
            var turnosExternalServices = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext);
            IEnumerable<Regla> reglasDeExternalValidacion = Enumerable.Empty<Regla>();
            // When the external service validates the schema, its results replace the local
            // schema, custom and slot checks entirely.
            if (turnosExternalServices.HayQueValidarEsquema())
            {
                reglasDeExternalValidacion = turnosExternalServices.ValidarEsquema(
                    esquema: AgendaEsquemaDia,
                    criterios: new CriterioExpresoDTO
                    {
                        AgendableId = agendable.EntRoleID,
                        AgendaId = agenda.ID,
                        Cobertura = Cobertura.EntRoleID,
                        Desde = cita.Fecha,
                        Hasta = cita.Fecha,
                        Empresas = new List<Empresa> { Empresa },
                        EspecialidadId = Especialidad.EntRoleID,
                        Paciente = Paciente.EntRoleID,
                        Plan = Plan.EntRoleID,
                        SedeId = sede.EntRoleID,
                        PrestacionId = Prestacion.Prestacion.EntityID
                    },
                    useCollate: useCollate);
            }
            if (reglasDeExternalValidacion.Any())
            {
                foreach (var reglaExternal in reglasDeExternalValidacion)
                {
                    // Since the set starts empty here, this only drops external rules whose
                    // message repeats one already added.
                    if (!reglasAplicadas.Any(r => r.Mensaje == reglaExternal.Mensaje))
                    {
                        reglasAplicadas.Add(reglaExternal);
                    }
                }

                // Mensajes holds the displayable rules that did not apply.
                return new ReglasCitaDTO
                {
                    Mensajes = reglas.Except(reglasAplicadas).Where(r => r.MensajeMostrar),
                    ReglasAplicadas = reglasAplicadas
                };
            }
            else
            {
                // The schedule check is given only this appointment as its booked list.
                var reglasSlots = ReglasValidar.ValidarEsquema(
                        esquema: AgendaEsquemaDia,
                        reglasEsquema: new HashSet<Regla>(reglasAlcanceSlot),
                        fecha: cita.Fecha,
                        paciente: Paciente,
                        turnosPaciente: new List<Cita>() { cita },
                        turnosPorCobertura: citasCobertura,
                        paraWeb: false);
                reglasAplicadas.UnionWith(reglasSlots);
                // If the appointment's specialty is not enabled on the schema, the result is
                // returned without the custom or slot checks.
                if (!AgendaEsquemaDia.EspecialidadesHabilitadas.Any(e => e.EntRoleID == Especialidad.EntRoleID))
                {
                    return new ReglasCitaDTO
                    {
                        Mensajes = reglas.Except(reglasAplicadas).Where(r => r.MensajeMostrar),
                        ReglasAplicadas = reglasAplicadas
                    };
                }
                // A company-specific rule check; a non-null result ends evaluation with that rule
                // applied.
                var regla = CustomComponent.GetFactory(Empresa.EntityID).GetCustomReglas().ProcesaRegla(Cobertura, cita.Fecha, AgendaEsquemaDia, new List<Cita> { cita }, reglasAlcanceSlot, recesos);
                if (regla != null)
                {
                    reglasAplicadas.Add(regla);
                    return new ReglasCitaDTO
                    {
                        Mensajes = reglas.Except(reglasAplicadas).Where(r => r.MensajeMostrar),
                        ReglasAplicadas = reglasAplicadas
                    };
                }
            }

            // Narrows the schema-level rules to those that match the appointment's exact date and
            // time before the slot check.
            var reglasAlcancePorFechaHoraCita = reglasAlcanceSlot.Where(r => ReglasAlcance.ReglaChequearAplicaFechaHora(r, cita.FechaHora));

            // Always runs with paraWeb set to false, unlike ApruebaReglas, where the caller
            // chooses.
            var reglasAplicadasCita = ReglasValidar.ValidarSlot(cita, reglasAlcancePorFechaHoraCita, Paciente, citasPaciente, citasCobertura, false);
            reglasAplicadas.UnionWith(reglasAplicadasCita);

            var message = new ReglasCitaDTO
            {
                ReglasAplicadas = reglasAplicadas,
                Mensajes = reglas.Except(reglasAplicadas).Where(r => r.MensajeMostrar)
            };
            return message;
        }
    }
}
