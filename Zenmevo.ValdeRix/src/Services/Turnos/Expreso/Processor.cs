/*
 * Builds bookable appointment slots for a date range by walking each day, each schedule schema
 * valid on that day, and each time step of that schema. With EXPRESO_CON_CITAS it also lists
 * existing appointments and sessions. Do loads all data once through Elementos and keeps only the
 * rules that match the patient, coverage, plan and service. It then applies external, general,
 * custom and company rules, any of which can drop a schema for the day before its slots are built.
 * Free slots are grouped into runs so that only slots starting enough consecutive free steps
 * remain, and each slot is then checked against time-bound rules and the demand caps. Results
 * build up in instance fields that are reset at the start of Do and shared with AgregaCitas;
 * PROXIMO_DISP returns as soon as a free slot is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.ValdeRix.CustomComponents;
using Zenmevo.ValdeRix.CustomComponents.Turnos;
using Dapper;
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Services.Turnos.Expreso
{
    public class Processor
    {
        /// <summary>
        /// Slots accepted for the whole call, appended schema by schema; the spontaneous and
        /// first-time caps can remove entries again after they are added.
        /// </summary>
        private List<Cita> slots;

        /// <summary>
        /// Sessions placed into occupied slots; only filled when accion is EXPRESO_CON_CITAS.
        /// </summary>
        private HashSet<Zenmevo.Webfeel.Models.Turnos.Sesion> sesiones;

        /// <summary>
        /// Schemas that reached slot generation on at least one day, kept once per schema ID.
        /// </summary>
        private List<IEsquema> esquemasOK;
        /// <summary>
        /// Slots held back from the result but still reported, such as slots whose only blocking
        /// rules are forced ones.
        /// </summary>
        private List<Cita> excluidos;
        /// <summary>
        /// Schemas dropped on a given day; nothing removes duplicates here, so the same schema can
        /// appear once for each day it is dropped.
        /// </summary>
        private List<IEsquema> esquemasExcluidos;

        /// <summary>
        /// Rules that blocked or marked something during the walk; the final Mensajes list is made
        /// of the in-scope rules missing from this set.
        /// </summary>
        private HashSet<Regla> reglasAplicadas;

        /// <summary>
        /// Recess slots parked while one schema is processed; they join the day's list only after
        /// slot validation, and the list is cleared after each schema.
        /// </summary>
        private List<Cita> slotsConReceso;

        private readonly DBContext _dBContext;
        private readonly TurnosExternalServices turnosExternalServices;
        private readonly WebfeelRepository webfeelRepo;

        /// <summary>
        /// Builds the repository and the external turn services on the same DBContext, so every
        /// lookup in Do shares that context.
        /// </summary>
        public Processor(DBContext dBContext)
        {
            _dBContext = dBContext;
            webfeelRepo = new WebfeelRepository(_dBContext);
            turnosExternalServices = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dBContext);
        }

        /// <summary>
        /// Returns either the full availability picture for criterios or, with PROXIMO_DISP, a
        /// single slot as soon as one is found. forzarReglas holds the IDs of rules that must not
        /// block, useCollate and incluirLlegada are passed on to the data load, and incluirFeriado
        /// keeps holidays in the walk. The caller's criterios object is changed when sedesView
        /// replaces its Sedes.
        /// </summary>
        public ExpresoResultadoDTO Do(
            Accion accion,
            CriterioExpresoDTO criterios,
            IEnumerable<int> forzarReglas = null,
            bool sedesView = false,
            bool useCollate = false,
            bool incluirLlegada = false,
            bool incluirFeriado = false)
        {
            #region parametros

            if (criterios == null)
            {
                throw new ArgumentNullException(nameof(criterios));
            }

            // With sedesView set, a non-empty configured site list overrides criterios.Sedes; an
            // empty or missing setting leaves the caller's sites as they are.
            if (sedesView)
            {
                var sedesHabilitadas = new List<int>();

                if (AppConfig.Instance.WebfeelSettings.SedesHabilitadas != null &&
                    AppConfig.Instance.WebfeelSettings.SedesHabilitadas.Any())
                {
                    sedesHabilitadas = AppConfig.Instance.WebfeelSettings.SedesHabilitadas;
                    if (sedesHabilitadas.Any())
                    {
                        criterios.Sedes = sedesHabilitadas;
                    }
                }
            }

            // Turning null into an empty array lets the later Contains checks run without null
            // tests.
            if (forzarReglas == null)
            {
                forzarReglas = new int[]{};
            }

            #endregion parametros

            #region refrescar

            var e = new Elementos(_dBContext);
            // Loads citas, cancellations, sessions, recesses, holidays, schemas and rules for the
            // criteria in one pass; the walk below removes citas from these sets as each day and
            // schema is handled.
            e.BuscaElementos(criterios, accion, useCollate, incluirLlegada);

            #endregion refrescar

            #region reglas por empresa y sede seleccionadas

            // Holds company restriction rules keyed by company EntityID, computed once for the
            // whole range; a company listed twice in criterios.Empresas makes Add throw.
            var reglasPorEmpresaPorSede = new Dictionary<String, IEnumerable<Regla>>();
            if (criterios.Empresas != null && criterios.Empresas.Any())
            {
                Sede sede = null;
                if (criterios.SedeId != null)
                {
                    sede = webfeelRepo.Sedes.Get(criterios.SedeId.Value);
                }
                foreach (var empresa in criterios.Empresas)
                {
                    // Restrictions use the site from criterios.SedeId when one is given and null
                    // otherwise, along with the range and coverage from criterios.
                    var reglasXEmpresa = CustomComponent.GetFactory(empresa.EntityID).GetCustomReglas().RestriccionTurno(criterios.Desde, criterios.Hasta, empresa.EntityID, sede?.EntityID, criterios.Cobertura, true);
                    reglasPorEmpresaPorSede.Add(empresa.EntityID, reglasXEmpresa);
                }
            }

            #endregion reglas por empresa y sede seleccionadas

            #region inicializo variables y aplico filtros

            // Keeps only the rules whose scope matches this request; a missing patient, coverage
            // or plan is passed as -1.
            var reglas = new HashSet<Regla>(e.Reglas
                .Where(r => ReglasAlcance.ChequearAplica(r, criterios.Paciente.GetValueOrDefault(-1), criterios.Cobertura.GetValueOrDefault(-1), criterios.Plan.GetValueOrDefault(-1), criterios.PrestacionId)));

            // Forced rules are the in-scope rules whose ID the caller listed; they are left out of
            // schema validation and reported as applied at the end.
            var filtradas = new HashSet<Regla>(reglas.Where(r => forzarReglas.Contains(r.ID)));

            var feriados = e.Feriados.Select(f => f.Fecha).ToList();

            var punteroDia = DateTime.MinValue;

            var horaDesde = TimeSpan.Zero;
            var horaHasta = TimeSpan.Zero;
            if (criterios.FranjaHora != null)
            {
                // A time band that cannot be parsed stops the call with a business error; without
                // a band, both bounds stay zero and are never read.
                if (!Helpers.LeeFranjaHoraria(criterios.FranjaHora, ref horaDesde, ref horaHasta))
                {
                    throw new BusinessException(Textos.FranjaHorariaIncorrecta);
                }
            }

            // All per-call state is reset here, so a previous call leaves nothing behind;
            // concurrent calls on one instance would still share these fields.
            slots = new List<Cita>();
            sesiones = new HashSet<Models.Turnos.Sesion>();

            esquemasOK = new List<IEsquema>();
            excluidos = new List<Cita>();
            esquemasExcluidos = new List<IEsquema>();

            reglasAplicadas = new HashSet<Regla>();

            slotsConReceso = new List<Cita>();

            Cobertura cobertura = null;
            if (criterios.Cobertura != null && criterios.Cobertura > 0)
            {
                // Coverage is loaded only for a positive ID; otherwise null is passed to the
                // custom rule checks.
                cobertura = webfeelRepo.Coberturas.Get(criterios.Cobertura.Value);
            }

            // Select is lazy, so every enumeration below builds fresh AgendaEsquemaDia wrappers,
            // and values set on them, such as HayReceso and SobreturnosOtorgados, start over each
            // day.
            var esquemasDia = e.Esquemas.Select(f => new AgendaEsquemaDia(f));

            #endregion inicializo variables y aplico filtros

            #region recorro los dias

            var continuarProxDia = criterios.Desde <= criterios.Hasta; // se usa para movernos para adelante o para atras segun si el rango de dias esta ordenado o no

            punteroDia = criterios.Desde.Date;
            // Example: with Desde on the 10th and Hasta on the 7th, the walk visits 10, 9, 8 and
            // 7; comparing Date values includes the Hasta day whatever its time.
            while (continuarProxDia ? punteroDia <= criterios.Hasta.Date : punteroDia >= criterios.Hasta.Date)
            {
                // Holidays are skipped unless incluirFeriado is set; their citas are dropped from
                // the loaded sets so that no later count includes them.
                if (feriados.Contains(punteroDia) && !incluirFeriado)
                {
                    e.Citas.RemoveWhere(c => c.Fecha == punteroDia);
                    e.CitasCanceladas.RemoveWhere(c => c.Fecha == punteroDia);

                    punteroDia = punteroDia.AddDays(continuarProxDia ? 1 : -1);
                    continue;
                }

                var citasDia = e.Citas.Where(c => c.Fecha == punteroDia);
                var citasCanceladasDia = e.CitasCanceladas.Where(c => c.Fecha == punteroDia);
                // Sessions are grouped by weekday numbered Sunday=1 to Saturday=7, then narrowed
                // to those in force on this date and matching their periodicity.
                var sesionesDia = !e.Sesiones.TryGetValue((int) punteroDia.DayOfWeek + 1, out var sesionesAux) ? new List<Models.Turnos.Sesion>() :
                    sesionesAux.Where(s => s.VigenciaDesde <= punteroDia && s.VigenciaHasta >= punteroDia && s.CorrespondePeriodicidad(punteroDia, 'M'));
                // Recesses with no end date never apply here.
                var recesosDia = e.Recesos.Where(r => r.FechaDesde <= punteroDia && r.FechaHasta != null && r.FechaHasta >= punteroDia);

                #region recorro los esquemas

                // Only schemas in force on this date and defined for this weekday, using the same
                // Sunday=1 numbering, are walked.
                foreach (var esteEsquema in esquemasDia.Where(e => e.VigenciaDesde <= punteroDia && e.VigenciaHasta >= punteroDia && e.DiaSemana == (int)punteroDia.DayOfWeek + 1))
                {
                    // A cita belongs to the schema when it is on the same agenda and its hour
                    // falls inside the schema's hours. Overbookings match at any hour, so every
                    // schema of the agenda on this day sees them until one schema removes them
                    // from e.Citas.
                    var citasEsquemaDia = citasDia.Where(c => c.Agenda.ID == esteEsquema.Agenda.ID && (c.Hora >= esteEsquema.HoraDesde && c.Hora <= esteEsquema.HoraHasta || c.Sobreturno)).ToList();

                    esteEsquema.SobreturnosOtorgados = citasEsquemaDia.Count(c => c.Sobreturno);

                    var citasCanceladasEsquemaDia = citasCanceladasDia.Where(c => c.Agenda.ID == esteEsquema.Agenda.ID && (c.Hora >= esteEsquema.HoraDesde && c.Hora <= esteEsquema.HoraHasta || c.Sobreturno)).ToList();

                    var sesionesEsquemaDia = sesionesDia.Where(s => s.AfectaEsquema(esteEsquema)).ToList();

                    var recesosEsquemaDia = recesosDia.Where(r => r.AfectaEsquema(esteEsquema));

                    // A recess blocks the whole schema when it spans several days or, on a single
                    // day, covers all of the schema's hours; shorter recesses are checked slot by
                    // slot below.
                    var recesosEsquemaDiaAfectandoSlots = recesosEsquemaDia.Where(r => r.FechaDesde != r.FechaHasta || r.HoraDesde <= esteEsquema.HoraDesde && r.HoraHasta >= esteEsquema.HoraHasta);

                    IEnumerable<int?> especialidadesEnReceso = recesosEsquemaDiaAfectandoSlots.Select(r => r.IDEspecialidad);

                    // The schema is in recess when a blocking recess has no specialty, or when
                    // every specialty of the agenda has one. Example: with specialties 5 and 7 and
                    // a recess for 5 only, 7 stays bookable, so HayReceso is false.
                    esteEsquema.HayReceso = especialidadesEnReceso.Contains(null) || !esteEsquema.Agenda.Especialidades.Any(e => !(especialidadesEnReceso.Contains(e.EntRoleID)));
                    
                    var esteEsquemaExcluido = false;

                    // Holds the rules whose scope covers this schema on this date; the overbooking
                    // cap and the demand limits below all read from this set.
                    var reglasFlexibles = new HashSet<Regla>(reglas.Where(r => ReglasAlcance.Alcance(r, esteEsquema, punteroDia)));

                    #region cupo sobreturnos en el esquema

                    // When the schema has no overbooking cap of its own, the heaviest rule that
                    // specifies one sets it; if there is no such rule or its value is not a
                    // number, the cap is 0.
                    if(esteEsquema.SobreturnosDefinidos == null)
                    {
                        var reglaLimiteSobreturnos = reglasFlexibles
                            .Where(r => ReglasAlcance.EspecificaSobreturnos(r))
                            .OrderByDescending(r => r.Peso)
                            .FirstOrDefault();

                        if (reglaLimiteSobreturnos != null && int.TryParse((string)reglaLimiteSobreturnos.Reglas["cant-sobreturnos"], out var cantSobreturnosDefinido))
                        {
                            esteEsquema.SobreturnosDefinidos = cantSobreturnosDefinido;
                        }
                        else
                        {
                            esteEsquema.SobreturnosDefinidos = 0;
                        }
                    }

                    #endregion


                    #region demanda espontanea

                    var limitarEspontanea = false;

                    // A patient counts as new, and the first-time cap then applies, when no
                    // attended cita up to now exists for them with the agenda's first agendable;
                    // the query asks for one row only.
                    if (criterios.Paciente != null && esteEsquema.Agenda.Agendables.Count() > 0)
                    {
                        limitarEspontanea = !webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO
                        {
                            idPaciente = criterios.Paciente.Value,
                            idAgendable = esteEsquema.Agenda.Agendables.FirstOrDefault().EntRoleID,
                            hasta = DateTime.Now,
                            estados = Cita.EstadosCitasAtendidas,
                            limit = 1
                        }).Any();
                    
                    }

                    #endregion demanda espontanea

                    #region validar esquema y/o reglas externas

                    // Listing existing citas skips every exclusion check, so every matching schema
                    // is walked.
                    if (accion != Accion.EXPRESO_CON_CITAS)
                    {
                        if (turnosExternalServices.HayQueValidarEsquema())
                        {
                            // Any rule returned by the external validation drops the schema for
                            // this day; its citas and cancellations are removed so that later
                            // schemas and counts ignore them.
                            var reglasEsquema = turnosExternalServices.ValidarEsquema(esteEsquema, criterios, false);
                            if(reglasEsquema.Any())
                            {
                                esquemasExcluidos.Add(esteEsquema);
                                e.Citas.ExceptWith(citasEsquemaDia); // los slots existentes del dia  y esquema excluidos se quitan
                                e.CitasCanceladas.ExceptWith(citasCanceladasEsquemaDia);
                                foreach (var reglaExternal in reglasEsquema)
                                {
                                    // evita la posibilidad de que venga la misma regla mas de una vez (por ejemplo 2 sedes con restricciones)
                                    if (!reglasAplicadas.Any(r => r.Mensaje == reglaExternal.Mensaje))
                                    {
                                        reglasAplicadas.Add(reglaExternal);
                                    }
                                }
                                
                                continue; // si el esquema es excluido por restriccion externa, se va al proximo
                            }
                        }
                        
                        // filtro aca, pasa a ser una validacion para mostrar mensajes al usuario. 

                        var reglasValidacion = ReglasValidar.ValidarEsquema(esteEsquema, new HashSet<Regla>(reglasFlexibles.Except(filtradas)), punteroDia, e.Paciente, e.TurnosPaciente, e.TurnosPorCobertura, criterios.ParaWeb);
                        // Validation runs without the forced rules, so those can never block here;
                        // whatever it reports is kept for the result.
                        reglasAplicadas.UnionWith(reglasValidacion);
                        // The schema is dropped when none of its enabled specialties matches the
                        // requested one or, with no specialty requested, when it has none enabled.
                        esteEsquemaExcluido = !esteEsquema.EspecialidadesHabilitadas.Any(e => criterios.EspecialidadId == null || e.EntRoleID == criterios.EspecialidadId);

                        if (esteEsquemaExcluido)
                        {
                            esquemasExcluidos.Add(esteEsquema);
                            e.Citas.ExceptWith(citasEsquemaDia); // los slots existentes del dia  y esquema excluidos se quitan
                            e.CitasCanceladas.ExceptWith(citasCanceladasEsquemaDia);
                            continue; // si el esquema es excluido por no alcanzar con validar tampoco valido sus slots
                        }

                        // la sede en la agenda: esquema -> agenda -> sede -> empresa -> reglas

                        #region reglas por Empresa y Sede

                        var empresa = webfeelRepo.EmpresaSedes.GetBySede(esteEsquema.Agenda.Sede.EntRoleID).Single();

                        // The company comes from the site of the schema's agenda; the lookup just
                        // above throws unless exactly one company maps to that site, and that
                        // company's custom rules drive the next check.
                        var customReglas = CustomComponent.GetFactory(empresa.EntityID).GetCustomReglas();
                        // A non-null rule returned by the company's custom processing drops the
                        // schema for the day and is reported as the reason.
                        var reglaF = customReglas.ProcesaRegla(cobertura, punteroDia, esteEsquema, citasEsquemaDia, reglasFlexibles, recesosEsquemaDia);

                        if (reglaF != null)
                        {
                            esquemasExcluidos.Add(esteEsquema); // no hay slots, pero igual indicamos el motivo por el cual se excluye
                            e.Citas.ExceptWith(citasEsquemaDia); // los slots existentes del dia  y esquema excluidos se quitan
                            e.CitasCanceladas.ExceptWith(citasCanceladasEsquemaDia);
                            reglasAplicadas.Add(reglaF);
                            continue; // si el esquema es excluido por restriccion externa, se va al proximo
                        }

                        // The site EntityID is null when the site is not found, and it is passed
                        // to the restriction check unchanged.
                        var sedeEntityID = webfeelRepo.Sedes.Get(esteEsquema.Agenda.Sede.EntRoleID)?.EntityID;

                        IEnumerable<Regla> reglasXEmpresaSedeTurno = null;

                        if (reglasPorEmpresaPorSede != null && reglasPorEmpresaPorSede.Any())
                        {
                            // A schema whose company was not among criterios.Empresas gets no
                            // company rules, even though other companies were given.
                            if (reglasPorEmpresaPorSede.TryGetValue(empresa.EntityID, out var reglaEmpresa) && reglaEmpresa != null)
                                reglasXEmpresaSedeTurno = reglaEmpresa.Where(r => customReglas.ChequearAplicaRestriccionTurno(r, punteroDia, empresa.EntityID, sedeEntityID, cobertura?.EntRoleID, esteEsquema.Agenda.Especialidades.Select(e => e.EntRoleID), new List<string> { criterios.PrestacionId }));
                        }

                        // Any company restriction that applies to this date, site, coverage,
                        // specialties and service drops the schema, and every such rule is
                        // reported.
                        if (reglasXEmpresaSedeTurno != null && reglasXEmpresaSedeTurno.Any())
                        {
                            esquemasExcluidos.Add(esteEsquema); // no hay slots, pero igual indicamos el motivo por el cual se excluye
                            e.Citas.ExceptWith(citasEsquemaDia); // los slots existentes del dia  y esquema excluidos se quitan
                            e.CitasCanceladas.ExceptWith(citasCanceladasEsquemaDia);

                            foreach (var regla in reglasXEmpresaSedeTurno)
                            {
                                reglasAplicadas.Add(regla);
                            }

                            continue; // si el esquema es excluido por restriccion externa, se va al proximo
                        }

                        #endregion reglas por Empresa y Sede

                    }

                    #endregion validar esquema y/o reglas externas

                    // Fresh wrappers are built each day, so this ID check keeps a single entry per
                    // schema across days.
                    if (!esquemasOK.Any(e => e.ID == esteEsquema.ID))
                    {
                        esquemasOK.Add(esteEsquema);
                    }

                    var slotsEsquema = new List<Cita>();
                    var slotsDia = new List<Cita>();
                    var slotsEspecialidad = new List<Cita>();

                    var punteroHora = esteEsquema.HoraDesde;

                    var HoraHasta = esteEsquema.HoraHasta;

                    // With a time band, the walk covers only the overlap between the band and the
                    // schema hours; if they do not overlap, the loop below runs zero times.
                    if (criterios.FranjaHora != null)
                    {
                        punteroHora = new TimeSpan(Math.Max(punteroHora.Ticks, horaDesde.Ticks));
                        HoraHasta = new TimeSpan(Math.Min(HoraHasta.Ticks, horaHasta.Ticks));
                    }

                    //Normaliza el puntero en caso de que la frecuencia no sea siempre en punto, teniendo en cuenta la hora de inicio.
                    var frecuenciaOffset = (int) punteroHora.Subtract(esteEsquema.HoraDesde).TotalMinutes % esteEsquema.FrecuenciaDefinida;
                    // Example: for a schema starting at 08:00 with a 15-minute step and a band
                    // starting at 08:10, the offset is 10, so the pointer moves 5 minutes to
                    // 08:15, back on the schema's grid.
                    if (frecuenciaOffset > 0)
                    {
                        punteroHora = punteroHora.Add(TimeSpan.FromMinutes(esteEsquema.FrecuenciaDefinida - frecuenciaOffset));
                    }

                    #region recorro los slots teoricos para el esquema en el dia

                    while (punteroHora <= HoraHasta) 
                    {
                        // Except when citas are listed, slots earlier than Desde in a forward
                        // walk, or later than Desde in a backward one, are skipped; this matters
                        // on the first day, where Desde can carry a time.
                        if (accion != Accion.EXPRESO_CON_CITAS && !(continuarProxDia ? punteroDia.Add(punteroHora) >= criterios.Desde : punteroDia.Add(punteroHora) <= criterios.Desde)) // default con todos los criterios completos puede ser la fecha desde en el mismo dia que se esta evaluando (hora desde vacio)
                        {
                            punteroHora = punteroHora.Add(TimeSpan.FromMinutes(esteEsquema.FrecuenciaDefinida));
                            continue;
                        }

                        var citasEsteSlot = citasEsquemaDia.Where(c => c.Hora == punteroHora);
                        var citasCanceladasEsteSlot = citasCanceladasEsquemaDia.Where(c => c.Hora == punteroHora);
                        // A session occupies the slot unless its patient has a cancelled cita at
                        // this hour.
                        var sesionesEsteSlot = sesionesEsquemaDia.Where(s => s.HoraInicio == punteroHora && !citasCanceladasEsteSlot.Any(c => c.Pacientes.Any(p => p.EntRoleID == s.Paciente)));

                        var slotTieneCitaActual = citasEsteSlot.Any() || sesionesEsteSlot.Any();

                        var hayReceso = esteEsquema.HayReceso;

                        // Without a schema-wide recess, a recess covering this hour blocks the
                        // slot using the same specialty test as the schema-wide check.
                        if (!hayReceso)
                        {
                            var especialidadesEnRecesoSlot = recesosEsquemaDia.Where(r => r.HoraDesde <= punteroHora && r.HoraHasta >= punteroHora).Select(r => r.IDEspecialidad);

                            hayReceso = especialidadesEnRecesoSlot.Contains(null) || !esteEsquema.Agenda.Especialidades.Any(e => !(especialidadesEnRecesoSlot.Contains(e.EntRoleID)));
                        }

                        // The recess named on the slot is the first schema-wide one, or else the
                        // first one covering this hour.
                        var recesoEnSlot = hayReceso ? recesosEsquemaDiaAfectandoSlots.FirstOrDefault() ?? recesosEsquemaDia.FirstOrDefault(r => r.HoraDesde <= punteroHora && r.HoraHasta >= punteroHora) : null;

                        var slot = new Cita
                        {
                            Esquema = esteEsquema.Esquema,
                            Agenda = esteEsquema.Agenda,
                            Fecha = punteroDia,
                            Hora = punteroHora,
                            Receso = hayReceso,
                            MotivoReceso = recesoEnSlot?.Motivo?.Descripcion,
                            ObservacionReceso = recesoEnSlot?.Observacion
                        };

                        // A recess slot ends the current run of free slots, the same way an
                        // occupied slot does.
                        if(hayReceso)
                        {
                            // Existing regular citas at this hour are tagged with the recess so
                            // they can be shown as affected.
                            foreach (var citaSlotEnReceso in citasEsquemaDia.Where(c => c.Hora == punteroHora && !c.Sobreturno))
                            {
                                citaSlotEnReceso.Receso = hayReceso;
                                citaSlotEnReceso.MotivoReceso = recesoEnSlot?.Motivo?.Descripcion;
                                citaSlotEnReceso.ObservacionReceso = recesoEnSlot?.Observacion;
                            }

                            if (slotTieneCitaActual && accion == Accion.EXPRESO_CON_CITAS)
                            {
                                sesiones.UnionWith(sesionesEsteSlot);
                                AgregaCitas(punteroDia, esteEsquema, esteEsquemaExcluido, slotsDia, punteroHora, citasEsteSlot, sesionesEsteSlot);
                            }
                            else if(criterios.IncluirRecesos) // los slots de recesos no se agregan directamente en la lista de slots porque pueden ser eliminados por invalidos o no mostrarse en la primera pasada de procesamiento de slots. Si corresponden a las condiciones se los agrega despues de ese proceso
                            {
                                slotsConReceso.Add(slot);
                            }

                            // A run of free slots is kept only up to the last slot that still
                            // starts SlotsConsecutivos free slots. Example: a run of 5 with
                            // SlotsConsecutivos 3 keeps the first 3, each followed by two more
                            // free slots; with 1, all 5 stay; a run shorter than the requirement
                            // adds nothing.
                            if (slotsEspecialidad.Count >= criterios.SlotsConsecutivos)
                            {
                                if (!esteEsquemaExcluido)
                                {
                                    slotsDia.AddRange(slotsEspecialidad.Take(slotsEspecialidad.Count - (criterios.SlotsConsecutivos - 1)));
                                }
                                else
                                {
                                    excluidos.AddRange(slotsEspecialidad.Take(slotsEspecialidad.Count - (criterios.SlotsConsecutivos - 1)));
                                }
                            }

                            slotsEspecialidad.Clear();
                        }
                        else if (!slotTieneCitaActual)
                        {
                            // A free slot outside any recess extends the current run.
                            slotsEspecialidad.Add(slot);
                        }
                        else
                        {
                            // An occupied slot is shown only when citas are listed; in every case
                            // it closes the run.
                            if(accion == Accion.EXPRESO_CON_CITAS)
                            {
                                sesiones.UnionWith(sesionesEsteSlot);
                                AgregaCitas(punteroDia, esteEsquema, esteEsquemaExcluido, slotsDia, punteroHora, citasEsteSlot, sesionesEsteSlot);
                            }

                            if (slotsEspecialidad.Count >= criterios.SlotsConsecutivos)
                            {
                                if (!esteEsquemaExcluido)
                                {
                                    slotsDia.AddRange(slotsEspecialidad.Take(slotsEspecialidad.Count - (criterios.SlotsConsecutivos - 1)));
                                }
                                else
                                {
                                    excluidos.AddRange(slotsEspecialidad.Take(slotsEspecialidad.Count - (criterios.SlotsConsecutivos - 1)));
                                }
                            }

                            slotsEspecialidad.Clear();
                        }

                        punteroHora = punteroHora.Add(TimeSpan.FromMinutes(esteEsquema.FrecuenciaDefinida));
                    }

                    // The run still open when the schema's hours end is closed by the same rule.
                    if (slotsEspecialidad.Count >= criterios.SlotsConsecutivos)
                    {
                        if (!esteEsquemaExcluido)
                        {
                            slotsDia.AddRange(slotsEspecialidad.Take(slotsEspecialidad.Count - (criterios.SlotsConsecutivos - 1)));
                        }
                        else
                        {
                            excluidos.AddRange(slotsEspecialidad.Take(slotsEspecialidad.Count - (criterios.SlotsConsecutivos - 1)));
                        }
                    }

                    if (accion == Accion.EXPRESO_CON_CITAS)
                    {
                        // Overbookings are not on the slot grid, so they are added here with their
                        // own recess check by time of day; AgregaCitas leaves them out so they are
                        // not added twice.
                        foreach (var sob in citasEsquemaDia.Where(c => c.Sobreturno))
                        {
                            var hayRecesoEnSob = esteEsquema.HayReceso;

                            if (!hayRecesoEnSob)
                            {
                                var especialidadesEnRecesoSlot = recesosEsquemaDia.Where(r => r.HoraDesde <= sob.FechaHora.TimeOfDay && r.HoraHasta >= sob.FechaHora.TimeOfDay).Select(r => r.IDEspecialidad);

                                hayRecesoEnSob = especialidadesEnRecesoSlot.Contains(null) || !sob.Agenda.Especialidades.Any(e => !(especialidadesEnRecesoSlot.Contains(e.EntRoleID)));
                            }

                            sob.Receso = hayRecesoEnSob;
                            slotsEsquema.Add(sob);
                        }
                    }

                    #endregion recorro los slots teoricos para el esquema en el dia

                    #region demanda limitada

                    // With PROXIMO_DISP, the first schema that yields a free slot ends the call
                    // and returns its earliest slot. This happens before the per-slot rule checks
                    // and demand caps below, and schemas later in the enumeration on the same day
                    // are not compared.
                    if (accion == Accion.PROXIMO_DISP && !esteEsquemaExcluido && slotsDia.Count > 0)
                    { 
                        var slotA = new List<Cita>();
                        slotA.Add(slotsDia[0]);

                        return new ExpresoResultadoDTO
                        {
                            Slots = slotA
                        };
                    } else if (accion == Accion.PROXIMO_DISP && esteEsquemaExcluido && excluidos.Count > 0)
                    {
                        var slotA = new List<Cita>();
                        slotA.Add(excluidos[0]);

                        return new ExpresoResultadoDTO
                        {
                            Slots = slotA
                        };
                    }

                    e.Citas.ExceptWith(citasEsquemaDia); // los slots existentes del dia se quitan, en caso de un proximo_disp nos ahorramos con el return procesar todos los slots

                    // A copy is walked because slots that fail are removed from slotsDia inside
                    // the loop.
                    foreach (var slot in slotsDia.ToList())
                    {
                        // Only rules whose date and time window contains the slot are checked for
                        // it.
                        var reglasSlot = reglasFlexibles.Where(r => ReglasAlcance.ReglaChequearAplicaFechaHora(r, slot.FechaHora));

                        var reglasAplicadasSlot = ReglasValidar.ValidarSlot(slot, reglasSlot, e.Paciente, e.TurnosPaciente, e.TurnosPorCobertura, criterios.ParaWeb);
                        reglasAplicadas.UnionWith(reglasAplicadasSlot);

                        // A slot left without a matching enabled specialty is dropped; it is still
                        // reported as excluded when every rule applied to it is a forced one.
                        if (!slot.EspecialidadesHabilitadas.Any(e => criterios.EspecialidadId == null || e.EntRoleID == criterios.EspecialidadId))
                        {
                            slotsDia.Remove(slot);
                            if(!reglasAplicadasSlot.Any(r => !forzarReglas.Contains(r.ID)))
                            {
                                excluidos.Add(slot);
                            }
                        }
                    }
                    #endregion demanda limitada
                    // Overbookings and parked recess slots join only after validation, so the
                    // specialty check never removes them.
                    slotsDia.AddRange(slotsEsquema);
                    slotsDia.AddRange(slotsConReceso);
                    // agregamos los slots de recesos generados aqui. Los que se generan en cada esquema, se agregan aparte en un principio por posibilidad de ser invalidos o requerir molestrarse en slots ocupados como un mensaje. Si es cumplen los requisitos se los agregan aqui.
                    slotsConReceso.Clear();

                    // Each schema's slots are ordered by date and time before being added to the
                    // overall list, so slots is grouped by schema rather than ordered across
                    // schemas.
                    slots.AddRange(slotsDia.OrderBy(f => f.FechaHora));

                    #region no hay slots y especificaron por horario => regla demanda espontanea o demanda limitada

                    // The spontaneous-demand cap is checked only for today; the heaviest rule with
                    // a numeric cant-espontanea sets it.
                    if (punteroDia == DateTime.Today && accion != Accion.EXPRESO_CON_CITAS)
                    {
                        var reglaDemandaEspontanea = reglasFlexibles.Where(r => r.TieneFiltro("limitar-espontanea") && r.Reglas.ContainsKey("cant-espontanea"))
                            .OrderByDescending(r => r.Peso).FirstOrDefault();

                        int cantidadAsignableEnHorario;
                        if (reglaDemandaEspontanea != null && int.TryParse(reglaDemandaEspontanea.Reglas["cant-espontanea"] as string, out cantidadAsignableEnHorario))
                        {
                            var espontaneos = e.Citas.Where(c => c.Espontanea && c.Agenda.ID == esteEsquema.Agenda.ID && c.Fecha == punteroDia);

                            // Once the spontaneous citas of this agenda and day left in e.Citas
                            // reach the cap, this schema's slots for the day leave the result;
                            // they are listed as excluded only when the rule is a forced one.
                            if (espontaneos.Count() >= cantidadAsignableEnHorario)
                            {
                                reglasAplicadas.Add(reglaDemandaEspontanea);

                                var reglaEsSalvable = filtradas.FirstOrDefault(r => r.ID == reglaDemandaEspontanea.ID);

                                foreach (var slot in slotsDia)
                                {
                                    slots.Remove(slot); // el slot no es valido, lo quitamos del listado final.
                                    if(filtradas.Count() > 0 && reglaEsSalvable != null)
                                    {
                                        excluidos.Add(slot);
                                    }
                                }
                            }
                        }
                    }
                    #endregion no hay slots

                    #region demanda limitada por primera vez

                    // The first-time cap applies only to a patient judged new above, using the
                    // heaviest rule that holds a numeric cant-primeravez.
                    if(limitarEspontanea)
                    {
                        var reglaPrimeraVez = reglasFlexibles.Where(r => r.TieneFiltro("limitar-primeravez") && r.Reglas.ContainsKey("cant-primeravez"))
                            .OrderByDescending(r => r.Peso).FirstOrDefault();

                        int sePuedeAsignar;

                        if (reglaPrimeraVez != null && int.TryParse(reglaPrimeraVez.Reglas["cant-primeravez"] as string, out sePuedeAsignar))
                        {
                            var asignadasPrimeraVez = e.Citas.Where(c => c.PrimeraVez && c.Agenda.ID == esteEsquema.Agenda.ID && c.Fecha == punteroDia);

                            // Reaching the cap of first-time citas for this agenda and day removes
                            // the schema's slots in the same way as the spontaneous cap.
                            if (asignadasPrimeraVez.Count() >= sePuedeAsignar)
                            {
                                reglasAplicadas.Add(reglaPrimeraVez);

                                var reglaEsSalvable = filtradas.FirstOrDefault(r => r.ID == reglaPrimeraVez.ID);

                                foreach (var slot in slotsDia)
                                {
                                    slots.Remove(slot); // el slot no es valido, lo quitamos del listado final.
                                    if (filtradas.Count() > 0 && reglaEsSalvable != null)
                                    {
                                        excluidos.Add(slot);
                                    }
                                }
                            }
                        }
                    }
                    #endregion demanda limitada por primera vez
                }

                #endregion recorro los esquemas

                #region procesar periodicidad de cantidad de dias donde mostrar

                // With CantDias set, the walk stops once slots and excluded entries together span
                // that many distinct dates. Example: with CantDias 2, the walk ends after the day
                // on which a second distinct date appears; that day is finished first, since the
                // check runs after all its schemas.
                if (criterios.CantDias != null)
                {
                    //Contamos los días con turnos disponibles y las excepciones por "intentar buscar más allá" según properties
                    var diasUnion = (slots
                            .Union(excluidos))
                            .GroupBy(f => f.FechaHora.Date).Count();
                    if (diasUnion >= criterios.CantDias) break;
                }
                punteroDia = punteroDia.AddDays(continuarProxDia ? 1 : -1);

                #endregion procesar periodicidad de cantidad de dias donde mostrar
            } // dia

            // Forced rules are reported as applied even when nothing triggered them.
            reglasAplicadas.UnionWith(filtradas); // podria quedar comentado porque la regla sale marcada y no esta demas saberlo

            // Getting here with PROXIMO_DISP means no slot was found, so only the rules that stood
            // in the way are returned.
            if (accion == Accion.PROXIMO_DISP)
            {
                return new ExpresoResultadoDTO
                {
                    ReglasAplicadas = reglasAplicadas
                };
            }

            // Mensajes lists in-scope rules marked for display that never applied, so a rule
            // already reported as applied is not shown a second time.
            return new ExpresoResultadoDTO
            {
                Slots = slots,
                Excluidos = excluidos,
                Esquemas = esquemasOK,
                EsquemasExcluidos = esquemasExcluidos,
                Mensajes = reglas.Except(reglasAplicadas).Where(r => r.MensajeMostrar),
                ReglasAplicadas = reglasAplicadas,
                Feriados = e.Feriados,
                Recesos = e.Recesos,
                Sesiones = sesiones
            };
        }

        #endregion recorro los dias

        /// <summary>
        /// Puts a slot's existing regular citas, plus the sessions of patients who have no such
        /// cita, into the list the caller passes, which is the day's slot list; when the schema is
        /// flagged as disabled they go to excluidos instead. Sessions are turned into Cita objects
        /// through GetCita.
        /// </summary>
        private void AgregaCitas(DateTime puntero, AgendaEsquemaDia esteEsquema, bool esquemaInhabilitado, List<Cita> slotsEsquema, TimeSpan hora, IEnumerable<Cita> citasEsteSlot, IEnumerable<Models.Turnos.Sesion> sesionesEsteSlot)
        {
            IEnumerable<Cita> citasAgregar = citasEsteSlot.Where(c => !c.Sobreturno);
            IEnumerable<Models.Turnos.Sesion> sesionesAgregar = sesionesEsteSlot.Where(s => !citasAgregar.Any(c => c.Pacientes.Any(p => p.EntRoleID == s.Paciente)));

            if (!esquemaInhabilitado)
            {
                slotsEsquema.AddRange(citasAgregar);
                slotsEsquema.AddRange(sesionesAgregar.Select(s => s.GetCita(esteEsquema, puntero, hora)));
            }
            else
            {
                excluidos.AddRange(citasAgregar);
                excluidos.AddRange(sesionesAgregar.Select(s => s.GetCita(esteEsquema, puntero, hora)));
            }
        }
    }
}
