/*
 * Loads, in one pass, everything needed to compute appointment availability for a date range:
 * agenda schedules, holidays, breaks, booked appointments, sessions, rules, the patient, and the
 * appointments counted by per-patient or per-coverage rules. BuscaElementos runs the queries in
 * order and stores each result in a public property. Later steps take their ids from earlier
 * results: the schedule list sets the ids used for breaks and rules, and the rules decide whether
 * patient and coverage appointments are fetched. The method may also write inferred ids back into
 * the caller's criteria object.
 */
using log4net;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Relations;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenmevo.ValdeRix.Services.Turnos.Expreso
{
    public class Elementos
    {
        /// <summary>
        /// Every repository and IO object is built on this context, so all queries share its
        /// connection and, where one is passed, its transaction.
        /// </summary>
        private readonly DBContext _dBContext;
        public HashSet<AgendaEsquema> Esquemas { get; private set; }
        public IEnumerable<Feriado> Feriados { get; private set; }
        public HashSet<Cita> Citas { get; private set; }
        public HashSet<Cita> CitasCanceladas { get; private set; }
        public IEnumerable<Receso> Recesos { get; private set; }
        public List<Regla> Reglas { get; private set; }
        public List<EntityRelationWithRoles> EspecialidadPrestacion { get; private set; }
        public List<EntityRelationWithRoles> ExclusionAgendablePrestacion { get; private set; }
        public Paciente Paciente { get; private set; }
        public HashSet<Cita> TurnosPaciente { get; private set; }
        public HashSet<Cita> TurnosPorCobertura { get; private set; }
        /// <summary>
        /// Sessions keyed by their DiaSemana value; stays empty when sessions are disabled or none
        /// are found.
        /// </summary>
        public Dictionary<int, List<Sesion>> Sesiones { get; private set; }

        public Elementos(DBContext dBContext) 
        {
            _dBContext = dBContext;
        }

        /// <summary>
        /// Fills the properties in the order shown, since later queries reuse ids gathered earlier.
        /// Properties that are skipped keep whatever value they held before, so a new instance
        /// starts them as null.
        /// </summary>
        public void BuscaElementos(CriterioExpresoDTO criterios, Accion accion, bool useCollate = false, bool incluirLlegada = false)
        {
            if (criterios == null) { throw new ArgumentNullException(nameof(criterios)); }

            DateTime _desde;
            DateTime _hasta;

            // Normalizes a reversed range, so Desde 10 and Hasta 3 is searched as 3 to 10. Equal
            // values take the else branch, which gives the same result.
            if (criterios.Desde < criterios.Hasta)
            {
                _desde = criterios.Desde;
                _hasta = criterios.Hasta;
            }
            else
            {
                _desde = criterios.Hasta;
                _hasta = criterios.Desde;
            }

            var empresas = criterios.Empresas?.Select(e => e.EntityID).ToList();

            WebfeelRepository webfeelRepository = new WebfeelRepository(_dBContext);

            // Only the start is cut to midnight; the end keeps its time of day.
            Esquemas = new HashSet<AgendaEsquema>(webfeelRepository.Agendas.GetAgendaEsquemaFiltrado(
                    AgendaId: criterios.AgendaId,
                    AgendableId: criterios.AgendableId,
                    EspecialidadId: criterios.EspecialidadId,
                    SedeId: criterios.SedeId,
                    Desde: _desde.Date,
                    Hasta: _hasta,
                    Empresas: empresas,
                    datosCompletos: criterios.DatosCompletos,
                    tipoAtencion: criterios.TipoAtencion,
                    listaSedes: criterios.Sedes,
                    useCollate: useCollate));

            // When only an agenda id is given, the sede, agendable and (if unambiguous)
            // especialidad are taken from the first schedule and written into the caller's
            // criteria. The appointment search and the fallback rule scope then use these ids.
            if (criterios.AgendaId != null && criterios.SedeId == null && criterios.EspecialidadId == null && criterios.AgendableId == null && Esquemas.Any())
            {
                //con el id de la agenda obtenemos la sede y el agendable
                var agenda = Esquemas.First().Agenda;
                
                criterios.SedeId = agenda.Sede.EntRoleID;
                // Single throws unless the agenda has exactly one agendable.
                criterios.AgendableId = agenda.Agendables.Single().EntRoleID;

                // With two or more especialidades, EspecialidadId stays null, so appointments are
                // not filtered by especialidad.
                if (agenda.Especialidades.Count == 1)
                {
                    criterios.EspecialidadId = agenda.Especialidades.Single().EntRoleID;
                }
            }

            if (criterios.PrestacionId != null)
            {
                var relacionesServicios = webfeelRepository.EntityRelations.GetServicesRelations(_desde.Date, _hasta);

                EspecialidadPrestacion = relacionesServicios.Where(r => r.RelationType == "especialidad-prestacion").ToList();

                ExclusionAgendablePrestacion = relacionesServicios.Where(r => r.RelationType == "exclusion-agendable-prestacion").ToList();

                // Excluded schedules are gathered first and removed after the loop because a
                // HashSet cannot be changed while it is being enumerated.
                var esquemasExcluidos = new HashSet<AgendaEsquema>();

                foreach (var esquema in Esquemas)
                {
                    RelacionEspecialidadPrestacion.ValidarRelaciones(esquema, criterios.PrestacionId, EspecialidadPrestacion, ExclusionAgendablePrestacion);

                    // A schedule is dropped when, after validation, no especialidad is enabled for
                    // the requested prestación.
                    if (!esquema.EspecialidadesHabilitadas.Any())
                    {
                        esquemasExcluidos.Add(esquema);
                    }
                }

                Esquemas.RemoveWhere(e => esquemasExcluidos.Contains(e));
            }

            Feriados = webfeelRepository.Turnos.Feriados.Get(null, _desde.Date, _hasta.Date);

            // Despite its name, this list holds the EntRoleID of the first agendable of each
            // schedule. It is passed to the break and rule searches as the agendable filter.
            var agendaIds = Esquemas.Select(e => e.Agenda.Agendables.First().EntRoleID).Distinct().ToList();
            var especialidad = Esquemas.SelectMany(e => e.Agenda.Especialidades).Select(e => e.EntRoleID).Distinct().ToList();
            var sedes = Esquemas.Select(e => e.Agenda.Sede.EntRoleID).Distinct().ToList();

            Recesos = webfeelRepository.Turnos.Recesos.Search(agendaIds, especialidad, sedes, _desde.Date, _hasta.Date, empresas);

            // Any exception from the external system is logged and swallowed. Recesos is replaced
            // only after every external call succeeds, so a failure leaves just the local breaks.
            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {
                    var extRecesos = new List<Receso>();
                    var recesosExternalIO = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalIO(_dBContext.Connection);
                    var recesosExternalServices = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalServices(_dBContext);

                    agendaIds.ForEach(a => extRecesos.AddRange(recesosExternalServices.ConvertirReceso(recesosExternalIO.GetRecesos("usuarioExterno1", null, null, _desde.Date, _hasta.Date))));
                    Recesos = Recesos.Concat(extRecesos).ToList();
                }
                catch (Exception e)
                {
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en un sistema externo", e);
                }
            }

            // Hasta moves to midnight after the last day, so appointments at any hour of that day
            // are included. For example, a range ending on day 10 at 15:00 searches up to day 11
            // at 00:00. Full appointment data is requested only for EXPRESO_CON_CITAS.
            var criteriosBusqueda = new CriterioBuscaCitasDTO
            {
                desde = _desde.Date,
                hasta = _hasta.Date.AddDays(1),
                idAgenda = criterios.AgendaId,
                idAgendable = criterios.AgendableId,
                idEspecialidad = criterios.EspecialidadId,
                idSede = criterios.SedeId,
                Empresas = empresas,
                TraerDatos = accion == Accion.EXPRESO_CON_CITAS ? TraerDatos.CitasEstadoLlegada_DatosCompletos : TraerDatos.CitasEstadoLlegada,
                excluirEstadosCita = Cita.EstadosCitaInvalidas,
                incluirLlegada = incluirLlegada
            };

            //el day of week de citas se comienza a contar desde el domingo como 1
            Citas = new HashSet<Cita>(webfeelRepository.Turnos.Citas.GetCitasFiltered(criteriosBusqueda, false, useCollate));

            // Links each appointment to a schedule of its agenda that is valid on its date and
            // weekday. For example, a Monday gives DayOfWeek 1, and 1 + 1 = 2 matches DiaSemana 2.
            foreach (Cita cita in Citas)
            {
                var esquemasCita = Esquemas.Where(e => e.Agenda.ID == cita.AgendaId && e.DiaSemana == (int)cita.Fecha.DayOfWeek + 1 && e.VigenciaHasta >= cita.Fecha && e.VigenciaDesde <= cita.Fecha);

                if (esquemasCita.Any())
                {
                    // If several schedule ranges contain the hour, the one starting latest wins,
                    // and ties go to the lowest ID. An 11:00 appointment covered by both
                    // 08:00-12:00 and 10:00-14:00 goes to 10:00-14:00.
                    var citaEsquema = esquemasCita
                        .Where(e => cita.Hora >= e.HoraDesde && cita.Hora <= e.HoraHasta)
                        .OrderByDescending(e => e.HoraDesde)
                        .ThenBy(e => e.ID)
                        .FirstOrDefault();

                    // A regular appointment outside every range is left with a null Esquema.
                    if (citaEsquema == null)
                    {
                        // An overturn outside every range goes to the latest schedule starting at
                        // or before its hour. If its hour comes before all of them, it goes to the
                        // earliest schedule. With schedules at 08:00 and 14:00, a 13:00 overturn
                        // maps to 08:00 and a 07:30 overturn also maps to 08:00.
                        if (cita.Sobreturno)
                        {
                            citaEsquema = esquemasCita.Where(e => e.HoraDesde <= cita.Hora).OrderByDescending(ae => ae.HoraDesde).FirstOrDefault();
                            if (citaEsquema == null)
                            {
                                citaEsquema = esquemasCita.OrderBy(e => e.HoraDesde).First();
                            }
                        }
                    }

                    cita.Esquema = citaEsquema;
                }
            }

            // These start empty rather than null so that callers can read them when sessions are
            // disabled.
            Sesiones = new Dictionary<int, List<Sesion>>();
            CitasCanceladas = new HashSet<Cita>();

            if (AppConfig.Instance.WebfeelSettings.SesionesHabilitadas)
            {
                CriterioBuscaSesiones criteriosSesiones = new CriterioBuscaSesiones
                {
                    Desde = _desde,
                    Hasta = _hasta,
                    DiaSemana = 0,
                    TraerDatos = TraerDatosSesiones.Descripciones,
                    SoloActivas = true,
                    ActTypeIDDatosPersonales = AppConfig.Instance.ActTypeIdDatosPersonales,
                    AgendableID = criterios.AgendableId
                };

                var sesiones = webfeelRepository.Turnos.Sesiones.Search(criteriosSesiones).GetAwaiter().GetResult();
                Sesiones = sesiones.GroupBy(s => s.DiaSemana).ToDictionary(g => g.Key, g => g.ToList());

                // The appointment criteria are reused with the state exclusion removed and only
                // cancelled appointments requested. This query runs only when at least one session
                // exists.
                if (sesiones.Any())
                {
                    criteriosBusqueda.excluirEstadosCita = null;
                    criteriosBusqueda.estados = new List<string> { CitaEstados.Cancelado };

                    CitasCanceladas = new HashSet<Cita>(webfeelRepository.Turnos.Citas.GetCitasFiltered(criteriosBusqueda, false, false));
                }
            }

            List<int> agendaIdsReglas;
            List<int> especialidadIdsReglas;
            List<int> sedeIdsReglas;

            // Rules are scoped by the ids found in the schedules. With no schedules, the criteria
            // ids are used instead, each giving an empty list or a list of one id.
            if (Esquemas.Any())
            {
                agendaIdsReglas = agendaIds;
                especialidadIdsReglas = especialidad;
                sedeIdsReglas = sedes;
            }
            else
            {
                agendaIdsReglas = criterios.AgendableId == null ? new List<int>() : new List<int> { (int)criterios.AgendableId };
                especialidadIdsReglas = criterios.EspecialidadId == null ? new List<int>() : new List<int> { (int)criterios.EspecialidadId };
                sedeIdsReglas = criterios.SedeId == null ? new List<int>() : new List<int> { (int)criterios.SedeId };
            }

            Reglas = webfeelRepository.Turnos.Reglas.Search(agendaIdsReglas, especialidadIdsReglas, sedeIdsReglas, _desde.Date, _hasta, false, null);

            // A null Paciente compares as false here, so no lookup runs.
            if (criterios.Paciente > 0)
            {
                var pacienteIO = new PacienteIO(_dBContext.Connection, AppConfig.Instance.DatosPersonalesXmlPaths, _dBContext.Transaction);

                Paciente = pacienteIO.Get((int)criterios.Paciente);
            }

            // The patient's appointments are loaded only when per-patient quantity rules apply.
            // The query has no date bounds, so it covers all of the patient's appointments outside
            // the excluded states.
            if (Paciente != null && ReglasAlcance.ReglasCantidadPorPaciente(Reglas).Any()) 
            {
                TurnosPaciente = new HashSet<Cita>(webfeelRepository.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO
                {
                    idPaciente = (int)criterios.Paciente,
                    excluirEstadosCita = Cita.EstadosCitasUnicas,
                },
                false, false));
            }

            // The coverage role id is turned into its entity id before searching. Unlike the
            // patient query, this search is limited to the requested dates.
            if (criterios.Cobertura != null && ReglasAlcance.ReglasCantidadCobertura(Reglas).Any())
            {
                var entityIO = new EntityRoleIO<EntityRole>(_dBContext.Connection, _dBContext.Transaction);
                var cobertura = entityIO.GetEntityID((int)criterios.Cobertura);
                
                TurnosPorCobertura = new HashSet<Cita>(webfeelRepository.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO
                {
                    Cobertura = cobertura,
                    desde = _desde.Date,
                    hasta = _hasta,
                    excluirEstadosCita = Cita.EstadosCitasUnicas
                },
                false, false)); 
            }
        }
    }
}
