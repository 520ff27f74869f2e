/*
 * Manages schedule patterns (Esquema: weekday, time window, date range, frequency) for agendas,
 * and moves one day's booked appointments from one agenda to another. Insert, update and delete
 * each write a log entry with Success false through TurnosLog, change the repository, optionally
 * push the change to an external system through AppConfig's ExternalIOFactory, and then save the
 * same entry again with Success true; an exception in between leaves the entry at false.
 * ReasignarEsquema finds or creates a destination agenda and scheme, moves appointments through
 * AssingTurnos (which first runs ValidarRecesosyReglas), and, when at least one moved, blocks the
 * vacated time on the origin agenda with CreateReceso. Every repository and IO helper here is
 * built on the same DBContext.
 */
using log4net;
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.ValdeRix.Services.Turnos;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Zenmevo.Webfeel;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Services
{
    public class EsquemaService: ServiceWithDbContext
    {

        /// <summary>
        /// Built on the context's connection and transaction, so log rows are written inside the
        /// same transaction as the scheme changes.
        /// </summary>
        private protected readonly LogIO LogIO;
        /// <summary>
        /// Created once in the constructor from the inherited _dbContext and used by every read,
        /// overlap check and write in this class.
        /// </summary>
        private EsquemaRepository esquemaRepo;

        public EsquemaService(DBContext dBContext)
            :base(dBContext)
        {
            LogIO = new LogIO(dBContext.Connection, dBContext.Transaction);
            esquemaRepo = new EsquemaRepository(_dbContext);
        }

        public Esquema Get(int esquemaID)
        {
            return esquemaRepo.Get(esquemaID);
        }

        /// <summary>
        /// With TurnoAcordado true the repository result is returned as is. Otherwise a scheme
        /// whose Frecuencia is set and at most 5 is dropped when its HoraHasta minus HoraDesde has
        /// a minute component of exactly 4; all others are kept. Example: Frecuencia 5 and
        /// 10:00–10:04 gives 0:04, dropped; 10:00–11:04 gives 1:04, also dropped because Minutes is
        /// the 0–59 component, not the total; Frecuencia null or 10 is always kept.
        /// </summary>
        public IEnumerable<Esquema> GetByAgenda(int agenda, DateTime? desde = null, DateTime? hasta = null, bool TurnoAcordado = false)
        {

            var esquemas = esquemaRepo.GetByAgenda(agenda, desde, hasta);

            var esquemaAux = new List<Esquema>();

            if (!TurnoAcordado)
            {
                foreach (var esquema in esquemas) {

                    if (esquema.Frecuencia != null && esquema.Frecuencia <= 5)
                    {

                        // HoraDesde and HoraHasta are TimeSpans, so the difference is a duration
                        // within the day.
                        var resta = esquema.HoraHasta;
                        resta = resta.Subtract(esquema.HoraDesde);

                        if (resta.Minutes == 4)
                            continue;
                        esquemaAux.Add(esquema);
                    }
                    else
                        esquemaAux.Add(esquema);
                }
            }
            else
            {
                return esquemas;
            }
            
    
            return esquemaAux;
        }

        /// <summary>
        /// Insertar un esquema
        /// </summary>
        /// <param name="esquema"></param>
        /// <param name="usuario"></param>
        /// <returns></returns>
        public Resultado<Esquema> InsertEsquema(Esquema esquema, string usuario = null)
        {
            // The result starts as OK and changes only to an OK-with-warning state when the
            // external push fails; invalid input is thrown, never returned as an error result.
            var result = new Resultado<Esquema>();
            result.setOK();

            if (esquema == null)
            {
                throw new ArgumentNullException("esquema");
            }
            // The first log entry is written before validation, so rejected inserts stay in the
            // log with Success false.
            var logItem = TurnosLog(esquema, "GRABAR", usuario);

            // Requires a positive AgendaID, DiaSemana from 1 to 7, HoraDesde strictly before
            // HoraHasta and a DateFrom; DateTo may be null for an open-ended scheme.
            if (esquema.AgendaID <= 0 || esquema.DiaSemana <= 0 || esquema.DiaSemana > 7 || esquema.HoraDesde >= esquema.HoraHasta || esquema.DateFrom == null)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            // Any existing scheme the repository's GetFiltered returns for this agenda, weekday,
            // hours and dates counts as an overlap. The attached Agenda's ID is preferred over
            // AgendaID when an Agenda object is present.
            if ((esquemaRepo.GetFiltered(agendaId: esquema.Agenda?.ID ?? esquema.AgendaID, desde: esquema.DateFrom, hasta: esquema.DateTo, diaSemana: esquema.DiaSemana, horaDesde: esquema.HoraDesde, horaHasta: esquema.HoraHasta)).Any())
            {
                throw new BusinessException(Textos.EsquemaSeSuperponeExistente);
            }

            // The agenda is reloaded from the repository, replacing whatever the caller attached,
            // so the date-range check and the Sede lookup use stored data.
            WebfeelRepository repoApp = new WebfeelRepository(_dbContext);
            esquema.Agenda = repoApp.Agendas.GetByID(esquema.AgendaID);

            // Both the scheme's DateFrom and DateTo must lie inside the agenda's range, bounds
            // included. Example: agenda 01/03–31/03 and scheme 10/03–05/04 fail on DateTo; a
            // scheme with DateTo null passes that half of the test.
            if (!ValidarEntreFechas(esquema.Agenda.DateFrom, esquema.Agenda.DateTo, esquema.DateFrom) || !ValidarEntreFechas(esquema.Agenda.DateFrom, esquema.Agenda.DateTo, esquema.DateTo))
            {
                throw new BusinessException(Textos.FechaFueraDeRango.Replace("[DateFrom]", esquema.Agenda.DateFrom.Value.Date.ToString("dd/MM/yyyy")).Replace("[DateTo]", esquema.Agenda.DateTo.HasValue ? esquema.Agenda.DateTo.Value.Date.ToString("dd/MM/yyyy") : "indefinido"));
            }


            // The insert is done before the external push, so a failure there does not remove the
            // local row.
            var e = esquemaRepo.Insert(esquema);

            // First() throws InvalidOperationException when the agenda's sede maps to no company;
            // this lookup runs after the insert.
            Models.Empresa empresa = repoApp.EmpresaSedes.GetBySede(esquema.Agenda.Sede.EntRoleID).First();

            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {
                    List<string> avisos = new List<string>();

                    // The scheme, with its reloaded Agenda, is converted into the external agenda
                    // form keyed by the company's EntityID and then sent as an insert.
                    IExternalAgenda agendaExterna = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalServices(_dbContext).ConvertAgenda(esquema, empresa.EntityID);
                    AppConfig.Instance.ExternalIOFactory.GetAgendaExternalIO(_dbContext.Connection).EsquemaInsert(agendaExterna, empresa);
                    if (avisos.Any())
                    {
                        result.setOKConListaDeAvisos(avisos);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from the conversion or the push is logged and turned into an
                    // OK result with a warning, so the caller still sees the insert as done.
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en SGH", ex);
                    result.setOKConAvisos("Ocurrio un error al enviar el esquema a SGH");
                }
            }

            // Passing the existing logItem marks that same entry as successful and saves it again
            // instead of creating a new one.
            logItem = TurnosLog(esquema, "GRABAR", usuario, logItem);

            // The inserted scheme becomes the result's content; ReasignarEsquema reads it back
            // through contenido.
            result.setOK(e);
            return result;
        }

        /// <summary>
        /// A null value to check always passes. Otherwise fechaDesde must be set and not after the
        /// value, and when fechaHasta is set the value must not be after it; both bounds are
        /// inclusive. Example: desde 01/03, hasta null, value 15/02 gives false; desde null with
        /// any value also gives false.
        /// </summary>
        private bool ValidarEntreFechas(DateTime? fechaDesde, DateTime? fechaHasta, DateTime? fechaValidar)
        {
            if (fechaValidar == null)
                return true;

            if (fechaDesde != null && fechaValidar != null && fechaDesde <= fechaValidar && fechaHasta == null)
                return true;

            if (fechaDesde != null && fechaValidar != null && fechaDesde <= fechaValidar && fechaHasta != null && fechaValidar <= fechaHasta)
                return true;

            return false;
        }

        /// <summary>
        /// Modificar datos del esquema
        /// </summary>
        /// <param name="esquema"></param>
        /// <param name="usuario"></param>
        /// <returns></returns>
        public Resultado UpdateEsquema(Esquema esquema, string usuario = null)
        {
            // Same flow as InsertEsquema, but it needs an existing ID, returns no content and does
            // not check the scheme's dates against the agenda's range.
            var result = new Resultado();
            result.setOK();

            if (esquema == null)
            {
                throw new ArgumentNullException("esquema");
            }
            var logItem = TurnosLog(esquema, "MODIFICAR", usuario);

            if (esquema.ID <= 0 || esquema.AgendaID <= 0 || esquema.DiaSemana <= 0 || esquema.DiaSemana > 7 ||
                esquema.HoraDesde >= esquema.HoraHasta || esquema.DateFrom == null)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            // The scheme's own row is excluded so that saving it with unchanged times does not
            // report an overlap with itself.
            if ((esquemaRepo.GetFiltered(agendaId: esquema.Agenda?.ID ?? esquema.AgendaID, desde: esquema.DateFrom,
                                          hasta: esquema.DateTo, diaSemana: esquema.DiaSemana, horaDesde: esquema.HoraDesde, horaHasta: esquema.HoraHasta)
                                          .Where(e => e.ID != esquema.ID)
                ).Any())
            {
                throw new BusinessException(Textos.EsquemaSeSuperponeExistente);
            }

            // The row is updated before the agenda is reloaded; the reload is needed only for the
            // Sede used in the company lookup and the external conversion.
            esquemaRepo.Update(esquema);

            WebfeelRepository repoApp = new WebfeelRepository(_dbContext);
            esquema.Agenda = repoApp.Agendas.GetByID(esquema.AgendaID);

            Models.Empresa empresa = repoApp.EmpresaSedes.GetBySede(esquema.Agenda.Sede.EntRoleID).First();

            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {
                    List<string> avisos = new List<string>();

                    IExternalAgenda agendaExterna = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalServices(_dbContext).ConvertAgenda(esquema, empresa.EntityID);
                    AppConfig.Instance.ExternalIOFactory.GetAgendaExternalIO(_dbContext.Connection).EsquemaUpdate(agendaExterna, empresa);

                    if (avisos.Any())
                    {
                        result.setOKConListaDeAvisos(avisos);
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en SGH", ex);
                    result.setOKConAvisos("Ocurrio un error al enviar el esquema a SGH");
                }
            }

            logItem = TurnosLog(esquema, "MODIFICAR", usuario, logItem);
            return result;
        }


        /// <summary>
        /// The scheme is loaded twice: newEsquema feeds both log calls, while esquema gets the
        /// reloaded Agenda and is sent to the external system. The hasta value is passed to the
        /// repository's Delete as given.
        /// </summary>
        public Resultado DeleteEsquema(int esquemaID, DateTime? hasta = null, string usuario = null)
        {
            var result = new Resultado();
            result.setOK();

            var newEsquema = esquemaRepo.Get(esquemaID);
            var Log = TurnosLog(newEsquema, "ELIMINAR", usuario);

            var esquema = esquemaRepo.Get(esquemaID);
            // Deletion happens before the external push, and a push failure only adds a warning to
            // the result.
            esquemaRepo.Delete(esquemaID, hasta);

            WebfeelRepository repoApp = new WebfeelRepository(_dbContext);
            esquema.Agenda = repoApp.Agendas.GetByID(esquema.AgendaID);

            Models.Empresa empresa = repoApp.EmpresaSedes.GetBySede(esquema.Agenda.Sede.EntRoleID).First();

            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {

                    List<string> avisos = new List<string>();
                    IExternalAgenda agendaExterna = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalServices(_dbContext).ConvertAgenda(esquema, empresa.EntityID);
                    AppConfig.Instance.ExternalIOFactory.GetAgendaExternalIO(_dbContext.Connection).EsquemaDelete(agendaExterna, empresa);

                    if (avisos.Any())
                    {
                        result.setOKConListaDeAvisos(avisos);
                    }

                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en SGH", ex);
                    result.setOKConAvisos("Ocurrio un error al enviar el esquema a SGH");
                }
            }

            // Completes the entry opened at the start, setting its Success to true.
            TurnosLog(newEsquema, "ELIMINAR", usuario, Log);

            return result;
        }

        /// <summary>
        /// Moves the booked slots of the origin agenda on one date to an agenda of the destination
        /// agendable. Destination agendas must share a specialty with the origin. If one has a
        /// scheme on the same weekday with matching frequency, slots go into that scheme. If
        /// agendas exist but none fits, the origin schemes are copied into the first one. If none
        /// exists and the caller has one specific alias, a one-day agenda is created. Otherwise
        /// nothing moves and both result lists come back empty. The parameters are logged only when
        /// no exception was raised.
        /// </summary>
        public TurnosReasignadosResultDTO ReasignarEsquema(int agendaOrigenID, int agendableOrigenID, int agendableDestinoID, string fechaEsquemaStr, string LoggedUserAlias, bool forzar = false, string horaDesde = null, string horaHasta = null, string empresaID = "")
        {
            List<TurnoReasignadoDTO> turnosReasignados = new List<TurnoReasignadoDTO>();
            List<TurnoNoReasignadoDTO> turnosNoReasignados = new List<TurnoNoReasignadoDTO>();
            TurnosReasignadosResultDTO result = new TurnosReasignadosResultDTO();
            // A second service on the same context, used only to call InsertEsquema when origin
            // schemes are copied to a destination agenda.
            EsquemaService esquemaService = new EsquemaService(_dbContext);
            AgendasRepository agendasRepo = new AgendasRepository(_dbContext);
            AgendablesRepository agendablesRepo = new AgendablesRepository(_dbContext);
            AgendaDiariaService agendaDiariaService = new AgendaDiariaService(_dbContext);

            // DateTime.Parse uses the current culture to read the date string.
            var fechaEsquema = DateTime.Parse(fechaEsquemaStr);
            // Example: a Sunday gives DayOfWeek 0 and DiaSemana 1; a Saturday gives 6 and 7.
            var diaSemana = (int)fechaEsquema.DayOfWeek + 1; //DayOfWeek devuelve de 0 a 6 y en esquemas es de 1 a 7.

            var agendaOrigen = agendasRepo.GetByID(agendaOrigenID);
            List<Esquema> esquemas = new List<Esquema>();

            // Every origin scheme on that weekday is taken, whatever its own date range.
            foreach (var esquema in agendaOrigen.Esquemas)
            {
                if (esquema.DiaSemana == diaSemana)
                    esquemas.Add(esquema);
            }

            var agendaDiaria = agendaDiariaService.GetAgendaDiaria(agendaOrigenID, fechaEsquema);

            // Only slots with a nonzero AgendaId and no Estado are treated as appointments to
            // move; every later step works on this list.
            var slotsConTurno = agendaDiaria.Slots
                .Where(slot => slot.AgendaId != 0 && slot.Estado == null)
                .ToList();

            // One minute less than the scheme's frequency, falling back to the origin agenda's
            // frequency when the scheme has none. Example: Frecuencia 15 gives 14 minutes.
            var frecuencia = TimeSpan.FromMinutes(esquemas.FirstOrDefault().Frecuencia != null ? ((double)esquemas.FirstOrDefault().Frecuencia) - 1 : ((double)slotsConTurno.FirstOrDefault().Agenda.Frecuencia) - 1);

            //Limito el rango de turnos a los que necesito reasignar por si single day
            if (horaDesde != null && horaHasta != null)
            {
                TimeSpan horaDesdeTS = TimeSpan.Parse(horaDesde);
                TimeSpan horaHastaTS = TimeSpan.Parse(horaHasta);

                // A slot is kept only if it starts at or after horaDesde and its start plus
                // frecuencia is not after horaHasta. Example with 14 minutes and horaHasta 12:00:
                // 11:45 gives 11:59 and is kept; 11:50 gives 12:04 and is dropped. Both bounds
                // must be given for this filter to apply.
                slotsConTurno = slotsConTurno
                    .Where(slot => slot.Hora >= horaDesdeTS && slot.Hora.Add(frecuencia) <= horaHastaTS)
                    .ToList();
            }
            // Throws before any destination lookup, so nothing has been written yet when this
            // fires.
            if (slotsConTurno.Count == 0)
            {
                throw new BusinessException("No existen turnos para reasignar");
            }

            List<Agenda> agendas = new List<Agenda>();
            // For this alias with an empresaID, agendableDestinoID is read as an external ID and
            // resolved through SearchByExternalID; otherwise it is used as the internal ID. In
            // both paths agendas whose DateTo is null or not before now are kept.
            if (LoggedUserAlias == "FenrolorDigitalAPI" && !String.IsNullOrEmpty(empresaID))
            {
                Agendable agendable = agendablesRepo.SearchByExternalID(agendableDestinoID.ToString(), empresaID).FirstOrDefault();
                agendas = agendasRepo.GetByAgendable(agendable.EntRoleID)
                    .ToList()
                    .Where(agenda => agenda.DateTo == null || (agenda.DateTo != null && agenda.DateTo >= DateTime.Now))
                    .ToList();
            }
            else
            {
                agendas = agendasRepo.GetByAgendable(agendableDestinoID)
                    .ToList()
                    .Where(agenda => agenda.DateTo == null || (agenda.DateTo != null && agenda.DateTo >= DateTime.Now))
                    .ToList();
            }

            // A destination agenda qualifies when it shares a specialty with the agenda of the day
            // view's first scheme; it is added once for each shared specialty, so the same agenda
            // can appear more than once.
            List<Agenda> agendasReasignar = new List<Agenda>();

            foreach (var agenda in agendas)
            {

                foreach (var especialidad in agenda.Especialidades)
                {
                    if (agendaDiaria.Esquemas.FirstOrDefault().Agenda.Especialidades.Contains(especialidad))
                    {
                        agendasReasignar.Add(agenda);
                    }
                }
            }

            if (agendasReasignar.Count > 0 && slotsConTurno.Count > 0)
            {
                List<Agenda> agendasCompatibles = new List<Agenda>();
                List<Esquema> esquemasCompatibles = new List<Esquema>();

                // agendasCompatibles and esquemasCompatibles are filled in step, so entry i of one
                // belongs to entry i of the other; afterwards only the first pair is used.
                agendasReasignar.ForEach(agenda =>
                {

                    foreach (var esquemaAuxRepo in agenda.Esquemas)
                    {

                        // Si la fecha hasta del esquema es anterior al primer turno de la agenda origen, el esquema es incompatible
                        if (forzar)
                        {
                            // With forzar, any scheme on the same weekday qualifies unless its
                            // DateTo falls before the date of the first slot.
                            if (esquemaAuxRepo.DiaSemana == diaSemana)
                            {
                                if (esquemaAuxRepo.DateTo != null && esquemaAuxRepo.DateTo < slotsConTurno.FirstOrDefault().Fecha)
                                {
                                    continue;
                                }
                                esquemasCompatibles.Add(esquemaAuxRepo);
                                agendasCompatibles.Add(agenda);
                            }

                        }
                        else
                        {
                            // Without forzar, the scheme must also span from the first slot's hour
                            // to the last slot's hour in list order, both ends inclusive; schemes
                            // that end before the slots' date are skipped as in the forced branch.
                            if (esquemaAuxRepo.DiaSemana == diaSemana)
                            {
                                if (esquemaAuxRepo.DateTo != null && esquemaAuxRepo.DateTo < slotsConTurno.FirstOrDefault().Fecha)
                                {
                                    continue;
                                }
                                else if (esquemaAuxRepo.HoraDesde <= slotsConTurno.FirstOrDefault().Hora && esquemaAuxRepo.HoraHasta >= slotsConTurno.LastOrDefault().Hora)
                                {
                                    esquemasCompatibles.Add(esquemaAuxRepo);
                                    agendasCompatibles.Add(agenda);
                                }
                            }
                        }
                    }
                });

                // The first compatible scheme is used only when its Frecuencia equals the first
                // origin scheme's or the origin agenda's. Example: origin 15 and compatible 20
                // minutes send control to the branch that copies the origin schemes.
                if (esquemasCompatibles.Count > 0 && (esquemasCompatibles.FirstOrDefault().Frecuencia == esquemas.FirstOrDefault().Frecuencia || esquemasCompatibles.FirstOrDefault().Frecuencia == slotsConTurno.FirstOrDefault().Agenda.Frecuencia))
                {
                    // The destination's own day view for the same date, used to compare occupied
                    // hours.
                    var agendaDiariaToAssing = agendaDiariaService.GetAgendaDiaria(agendasCompatibles.FirstOrDefault().ID, fechaEsquema);

                    if (!forzar)
                    {
                        // Without forzar the move is all-or-nothing: too few overbooking places or
                        // any hour clash throws before any slot is transferred. Example: 3
                        // overbooked slots against a scheme allowing 2 throws.
                        var sobreturnos = slotsConTurno.Count(slot => slot.Sobreturno);
                        if (esquemasCompatibles.FirstOrDefault().Sobreturnos < sobreturnos)
                        {
                            throw new BusinessException("El esquema destino no tiene la cantidad de sobreturnos necesaria");
                        }

                        // The clash test compares exact start hours, so a destination appointment
                        // at 10:05 does not clash with a slot at 10:00.
                        var slotsYaOcupados = slotsConTurno.Select(slot => slot.Hora).ToList();
                        foreach (var slot in agendaDiariaToAssing.Slots.Where(slot => slot.AgendaId != 0).ToList())
                        {
                            if (slotsYaOcupados.Contains(slot.Hora))
                            {
                                throw new BusinessException("Existe superposición de turnos con la agenda destino");
                            }
                        }
                        turnosReasignados = AssingTurnos(slotsConTurno, agendasCompatibles.FirstOrDefault(), fechaEsquema, LoggedUserAlias, forzar, esquemasCompatibles.FirstOrDefault());
                        if (turnosReasignados.Count() > 0)
                        {
                            // The receso is created only if at least one appointment moved; with
                            // no horaDesde or horaHasta, CreateReceso falls back to the day's
                            // scheme hours.
                            CreateReceso(fechaEsquema, agendaDiaria, agendaOrigenID, horaDesde, horaHasta);
                        }
                    }
                    else
                    {
                        // With forzar the move is per slot: a slot outside every compatible
                        // scheme's hours, or on an hour already taken in the destination, is
                        // listed as not moved with its reason, and the rest are transferred.
                        List<Cita> slotCitasConTurno = agendaDiariaToAssing.Slots.Where(slot => slot.AgendaId != 0).ToList();
                        List<Cita> slotsEnRango = new List<Cita>();
                        List<Cita> slotsAReasignar = new List<Cita>();

                        foreach (var slot in slotsConTurno)
                        {
                            {
                                // Any compatible scheme can hold the slot, bounds inclusive.
                                // Example: schemes 08:00–12:00 and 14:00–18:00 leave a 13:00 slot
                                // unmoved.
                                if (esquemasCompatibles.Any(esquemaLoop => esquemaLoop.HoraDesde <= slot.Hora &&
                                    esquemaLoop.HoraHasta >= slot.Hora))
                                {
                                    // El turno está dentro del rango horario del esquema
                                    slotsEnRango.Add(slot);
                                }
                                else
                                {
                                    var turnoNoReasignado = new TurnoNoReasignadoDTO();
                                    turnoNoReasignado.IdTurnoOrigen = slot.ID;
                                    turnoNoReasignado.IdAgendaOrigen = agendasCompatibles.FirstOrDefault().ID;
                                    turnoNoReasignado.IdEsquemaOrigen = esquemas.FirstOrDefault().ID;
                                    turnoNoReasignado.Paciente = slot.Pacientes.FirstOrDefault().FullName;
                                    turnoNoReasignado.Especialidad = slot.Especialidad.Description;
                                    turnoNoReasignado.Horario = slot.Hora.ToString();
                                    turnoNoReasignado.MotivoFallo = "No existe esquema compatible";
                                    turnosNoReasignados.Add(turnoNoReasignado);
                                }
                            }
                        }

                        // Start hours of the destination's occupied slots, checked against each
                        // in-range slot below.
                        var newSlots = slotCitasConTurno.Select(slot => slot.Hora).ToList();

                        //Los turnos que se superponen con la agenda destino no se reasignan
                        foreach (var slot in slotsEnRango)
                        {
                            if (newSlots.Contains(slot.Hora))
                            {
                                var turnoNoReasignado = new TurnoNoReasignadoDTO();
                                turnoNoReasignado.IdTurnoOrigen = slot.ID;
                                turnoNoReasignado.IdAgendaOrigen = agendasCompatibles.FirstOrDefault().ID;
                                turnoNoReasignado.IdEsquemaOrigen = esquemas.FirstOrDefault().ID;
                                turnoNoReasignado.Paciente = slot.Pacientes.FirstOrDefault().FullName;
                                turnoNoReasignado.Especialidad = slot.Especialidad.Description;
                                turnoNoReasignado.Horario = slot.Hora.ToString();
                                turnoNoReasignado.MotivoFallo = "Ya existe un turno en ese horario";

                                turnosNoReasignados.Add(turnoNoReasignado);
                            }
                            else
                            {
                                slotsAReasignar.Add(slot);
                            }
                        }

                        // Remaining slots go to the first compatible agenda, and the first
                        // compatible scheme's ID is recorded on each moved appointment.
                        turnosReasignados = AssingTurnos(slotsAReasignar, agendasCompatibles.FirstOrDefault(), fechaEsquema, LoggedUserAlias, forzar, esquemasCompatibles.FirstOrDefault());
                        if (turnosReasignados.Count() > 0)
                        {
                            CreateReceso(fechaEsquema, agendaDiaria, agendaOrigenID, horaDesde, horaHasta);
                        }
                    }
                }
                else
                {
                    //Si no existe un esquema compatible creo el esquema en la agenda destino y asigno turnos a esa agenda
                    Esquema esquemaNuevo = new Esquema();

                    // Each origin scheme object on that weekday is changed in place to point at
                    // the first destination agenda, takes that agenda's date range and is inserted
                    // through InsertEsquema, whose checks may throw. esquemaNuevo ends as the last
                    // inserted scheme.
                    foreach(var esquema in esquemas)
                    {
                        esquema.Agenda = agendasReasignar.FirstOrDefault();
                        esquema.AgendaID = agendasReasignar.FirstOrDefault().ID;
                        esquema.DateFrom = agendasReasignar.FirstOrDefault().DateFrom;
                        esquema.DateTo =  agendasReasignar.FirstOrDefault().DateTo;

                        esquemaNuevo = esquemaService.InsertEsquema(esquema).contenido;
                    }

                    // All slots go to the first destination agenda; the recorded scheme ID is that
                    // of the last inserted scheme.
                    turnosReasignados = AssingTurnos(slotsConTurno, agendasReasignar.FirstOrDefault(), fechaEsquema, LoggedUserAlias, forzar, esquemaNuevo);

                    if (turnosReasignados.Count() > 0)
                    {
                        CreateReceso(fechaEsquema, agendaDiaria, agendaOrigenID, horaDesde, horaHasta);
                    }
                }
            }
            else if (agendasReasignar.Count == 0 && slotsConTurno.Count > 0 && LoggedUserAlias == "FenrolorDigitalAPI")
            {
                Agenda agendaNew = new Agenda();
                Agendable agendable = agendablesRepo.SearchByExternalID(agendableDestinoID.ToString(), empresaID).FirstOrDefault();
                agendaNew.Agendables = new List<Agendable> { agendable };
                agendaNew.DateFrom = fechaEsquema;
                // Ending the day after fechaEsquema keeps the copied schemes' dates, set below to
                // the same range, inside the agenda's range as InsertEsquema requires.
                agendaNew.DateTo = fechaEsquema.AddDays(1);
                agendaNew.Especialidades = agendaDiaria.Esquemas.FirstOrDefault().Agenda.Especialidades;
                agendaNew.Frecuencia = esquemas.FirstOrDefault().Frecuencia ?? slotsConTurno.FirstOrDefault().Agenda.Frecuencia;
                agendaNew.Sede = agendaDiaria.Esquemas.FirstOrDefault().Agenda.Sede;

                // The returned agenda carries the ID that the copied schemes and the moved slots
                // point to.
                Agenda agendaResult = agendasRepo.Insert(agendaNew);

                Esquema esquemaAux = new Esquema();

                foreach (var esquema in esquemas)
                {

                    esquema.Agenda = agendaResult;
                    esquema.AgendaID = agendaResult.ID;
                    esquema.DateFrom = fechaEsquema;
                    esquema.DateTo = fechaEsquema.AddDays(1);

                    esquemaAux = esquemaService.InsertEsquema(esquema).contenido;
                }

                //Si no existe un esquema compatible creo la agenda y el esquema y asigno turnos a la agenda creada
                turnosReasignados = AssingTurnos(slotsConTurno, agendaResult, fechaEsquema, LoggedUserAlias, forzar, esquemaAux);

                if (turnosReasignados.Count() > 0)
                {
                    CreateReceso(fechaEsquema, agendaDiaria, agendaOrigenID, horaDesde, horaHasta);
                }
            }

            result.TurnosReasignados = turnosReasignados;
            result.TurnosNoReasignados = turnosNoReasignados;

            // Only the parameters are serialized, not the outcome; the lists of moved and unmoved
            // appointments are returned to the caller instead.
            string logParams = JsonConvert.SerializeObject(new { agendaOrigenID, agendableOrigenID, agendableDestinoID, fechaEsquemaStr, forzar, horaDesde, horaHasta, empresaID });
            LogReasignacion(LoggedUserAlias, logParams);
            return result;
        }

        /// <summary>
        /// Writes one entry with Success true and no IntID, unlike TurnosLog, which writes a false
        /// entry first and updates it later.
        /// </summary>
        private void LogReasignacion(string LoggedUserAlias, string logParams)
        {
            LogItem logItem = new LogItem()
            {
                Timestamp = DateTime.Now,
                Usuario=LoggedUserAlias,
                Tipo = "ESQUEMA",
                Operacion = "REASIGNAR",
                Success= true,
                Data = logParams
            };
            LogIO.Set(logItem);
        }

        /// <summary>
        /// ValidarRecesosyReglas checks every slot first and throws on the first problem, so
        /// nothing is transferred if any slot fails. Each slot is then rewritten in memory to the
        /// destination agenda and date and handed to CitasService.Transferir with its original ID.
        /// A slot counts as moved when the result's estado reads FINALIZADO_OK, and its recorded
        /// new ID is slot.ID as it stands after the call.
        /// </summary>
        public List<TurnoReasignadoDTO> AssingTurnos(List<Cita> slotsConTurno, Agenda newAgenda, DateTime fechaReasignacion, string loggedUser, bool forzar = false, Esquema newEsquema = null)
        {
            WebfeelRepository webfeelRepo = new WebfeelRepository(_dbContext);
            List<TurnoReasignadoDTO> turnosReasignados = new List<TurnoReasignadoDTO>();

            ValidarRecesosyReglas(slotsConTurno, newAgenda, fechaReasignacion, forzar);

            try
            {
                CitasService citasService = new CitasService(_dbContext);

                slotsConTurno.ForEach(slot =>
                {
                    var idAux = slot.ID;
                    slot.Agenda = newAgenda;
                    slot.AgendaId = newAgenda.ID;
                    // The ID is cleared on the object passed to Transferir; the original ID
                    // travels separately as idAux.
                    slot.ID = 0;
                    slot.Fecha = fechaReasignacion;
                    var resultado = new Resultado();

                    // Without forzar every slot is transferred, since recesos were already
                    // checked. With forzar the destination's recesos are checked again here: the
                    // transfer runs in ByPass mode only when no covering receso lacks a specialty
                    // and at least one agenda specialty is not covered; otherwise Transferir is
                    // skipped for that slot.
                    if (!forzar)
                    {
                        resultado = citasService.Transferir(idAux, slot, null, loggedUser, true);
                    }
                    else
                    {

                        IEnumerable<Receso> recesos = webfeelRepo.Turnos.Recesos.GetRecesosByAgenda(slot.AgendaId);
                        var hora = slot.Hora;
                        var dia = slot.Fecha;
                        // A receso covers the slot when its hour and date ranges include it,
                        // bounds inclusive. Example: agenda specialties A and B with a receso for
                        // A over 10:00 leave B uncovered, so a 10:00 slot is still transferred.
                        var afectaReceso = recesos.Where(r => r.HoraDesde <= hora
                                                            && r.HoraHasta >= hora
                                                            && r.FechaDesde <= dia
                                                            && r.FechaHasta >= dia)
                                            .Select(r => r.IDEspecialidad);
                        if (!afectaReceso.Contains(null) && slot.Agenda.Especialidades.Any(e => !afectaReceso.Contains(e.EntRoleID)))
                        {
                            resultado = citasService.Transferir(idAux, slot, null, loggedUser, true, "ByPass");
                        }
                    }
                    // The estado value is compared by its name as text.
                    if (resultado.estado.ToString() == "FINALIZADO_OK")
                    {
                        var turnoReasignado = new TurnoReasignadoDTO();
                        turnoReasignado.IdTurnoOrigen = idAux;
                        turnoReasignado.IdTurnoReasignado = slot.ID;
                        turnoReasignado.IdAgendaDestino = newAgenda.ID;
                        turnoReasignado.IdEsquemaDestino = (newEsquema != null) ? newEsquema.ID : 0;
                        turnoReasignado.Paciente = slot.Pacientes.FirstOrDefault().FullName;
                        turnoReasignado.Especialidad = slot.Especialidad.Description;
                        turnoReasignado.Horario = slot.Hora.ToString();

                        turnosReasignados.Add(turnoReasignado);

                        //si turno fue reasignado y estaba las cola de recepcion, pasa estado a AtendidoOk
                        var recepcionColaIO = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
                        // A reception queue item for the original appointment, if any, is closed
                        // as AtendidoOK with the current time.
                        var item = recepcionColaIO.GetByCita(idAux, false).FirstOrDefault();
                        if (item != null)
                        {
                            item.FechaEstado = DateTime.Now;
                            item.Estado = RecepcionColaEstado.AtendidoOK;
                            recepcionColaIO.UpdateEstado(item);
                        }
                    }
                });

                return turnosReasignados;
            }
            catch (Exception ex)
            {
                Resultado<Cita> resultado = new Resultado<Cita>();
                resultado.setError(ex.Message);
                // The rethrow keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Runs over every slot before any transfer and reports problems only by throwing; the
        /// return value is always true. A holiday on the date throws even with forzar, a covering
        /// receso throws unless forzar, and booking rules are checked only without forzar. Agenda,
        /// AgendaId and Fecha stay changed on each slot; only ID is restored.
        /// </summary>
        private bool ValidarRecesosyReglas(List<Cita> slotsConTurno, Agenda newAgenda, DateTime fechaReasignacion, bool forzar)
        {
            slotsConTurno.ForEach(slot =>
            {
                var idAux = slot.ID;
                slot.Agenda = newAgenda;
                slot.AgendaId = newAgenda.ID;
                slot.ID = 0;
                slot.Fecha = fechaReasignacion;
                WebfeelRepository webfeelRepo = new WebfeelRepository(_dbContext);
                FeriadosRepository feriadoRepository = webfeelRepo.Turnos.Feriados;

                // Any holiday entry whose range includes the slot's date blocks the whole
                // reassignment.
                if (feriadoRepository.Get(Desde: slot.Fecha, Hasta: slot.Fecha).Any())
                {
                    throw new BusinessException(Textos.TurnoConFeriado);
                }
                RecesosRepository recesosRepository = webfeelRepo.Turnos.Recesos;
                IEnumerable<Receso> recesos = recesosRepository.GetRecesosByAgenda(slot.AgendaId);
                var hora = slot.Hora;
                var dia = slot.Fecha;
                var afectaReceso = recesos.Where(r => r.HoraDesde <= hora
                                                    && r.HoraHasta >= hora
                                                    && r.FechaDesde <= dia
                                                    && r.FechaHasta >= dia)
                                    .Select(r => r.IDEspecialidad);
                // The slot is blocked when a covering receso has no specialty or when every agenda
                // specialty is covered. Example: specialties A and B with recesos for both throw;
                // a receso for A alone passes. An agenda with no specialties also fails this test,
                // since Any over an empty list is false.
                if ((afectaReceso.Contains(null) || !slot.Agenda.Especialidades.Any(e => !afectaReceso.Contains(e.EntRoleID))) && !forzar)
                {
                    throw new BusinessException(Textos.TurnoConReceso);
                }


                if (!forzar)
                {
                    // Rules are searched for the destination agenda's agendables, specialties and
                    // sede on the slot's date.
                    var rulesBO = webfeelRepo.Turnos.Reglas.Search(newAgenda.Agendables.Select(a => a.EntRoleID).ToList(), newAgenda.Especialidades.Select(e => e.EntRoleID).ToList(), new List<int> { newAgenda.Sede.EntRoleID }, slot.Fecha, slot.Fecha);

                    var rulesCheck = new HashSet<Models.Turnos.Regla>();
                    var reglas = new ReglasCheckCita(_dbContext);
                    // The set given to ApruebaReglas is passed into the exception, so the caller
                    // receives the rules it collected.
                    if (!reglas.ApruebaReglas(rulesBO, rulesCheck, slot, idAux, true))
                    {
                        throw new ReglaBusinessException(rulesCheck, Textos.TurnoNoApruebaReglas);
                    }
                }


                // Restores the original ID that was cleared above while the checks ran.
                slot.ID = idAux;

            });

            return true;
        }

        /// <summary>
        /// Returns an empty result without inserting anything when either configured key or value
        /// is null. Otherwise it inserts a one-day receso on the given agenda, normally the origin,
        /// using the given hours or, when absent, the earliest start and the later end taken from
        /// the day view's schemes.
        /// </summary>
        public Resultado CreateReceso(DateTime fechaEsquema, ExpresoResultadoDTO agendaDiaria, int agendaId, string recesoHoraDesde = null, string recesoHoraHasta = null)
        {
            var recesoCheckKey = AppConfig.Instance.WebfeelSettings.RecesoEsquemaKey;
            var recesoCheckValue = AppConfig.Instance.WebfeelSettings.RecesoEsquemaValue;

            if (recesoCheckKey == null || recesoCheckValue == null)
            {
                return new Resultado();
            }
            var _repoReceso = new RecesosRepository(_dbContext);

            var orderedEsquemas = agendaDiaria.Esquemas.OrderByDescending(x => x.HoraDesde);

            // Schemes are sorted by start descending, so the last one has the earliest start. For
            // the end only the first and last schemes are compared. Example: 14:00–18:00 and
            // 08:00–12:00 give 08:00 to 18:00.
            var esquemaTimeSpanDesde = orderedEsquemas.FirstOrDefault().HoraDesde < orderedEsquemas.LastOrDefault().HoraDesde ? orderedEsquemas.FirstOrDefault().HoraDesde : orderedEsquemas.LastOrDefault().HoraDesde;
            var esquemaTimeSpanHasta = orderedEsquemas.FirstOrDefault().HoraHasta > orderedEsquemas.LastOrDefault().HoraHasta ? orderedEsquemas.FirstOrDefault().HoraHasta : orderedEsquemas.LastOrDefault().HoraHasta;

            // Specialty, professional and sede come from the first entries of the first scheme's
            // agenda, and the reason comes from the two settings read above.
            Receso recesoNew = new Receso
            {
                FechaDesde = fechaEsquema,
                FechaHasta = fechaEsquema,
                HoraDesde = recesoHoraDesde != null ? TimeSpan.Parse(recesoHoraDesde) : esquemaTimeSpanDesde,
                HoraHasta = recesoHoraHasta != null ? TimeSpan.Parse(recesoHoraHasta) : esquemaTimeSpanHasta,
                IDEspecialidad = agendaDiaria.Esquemas.FirstOrDefault().Agenda.Especialidades.FirstOrDefault().EntRoleID,
                IDProfesional = agendaDiaria.Esquemas.FirstOrDefault().Agenda.Agendables.FirstOrDefault().EntRoleID,
                IDSede = agendaDiaria.Esquemas.FirstOrDefault().Agenda.Sede.EntRoleID,
                Motivo = new Motivo()
                {
                    Id = recesoCheckKey,
                    Descripcion = recesoCheckValue
                }
            };
            _repoReceso.InsertReceso(agendaId, recesoNew, false);

            return new Resultado();
        }

        /// <summary>
        /// Registro de bitácora para API Turnos
        /// </summary>
        /// <param name="esquema"></param>
        /// <param name="usuario"></param>
        /// <returns></returns>
        private LogItem TurnosLog(Esquema esquema, string operacion, string usuario, LogItem logItem = null)
        {
            // Used in two steps. With an existing entry it sets Success true, saves it again and
            // returns it. Without one it builds a new entry with Success false, saves it and
            // returns it, so the caller can pass it back once the operation succeeds.
            if (logItem != null)
            {
                logItem.Success = true;
                LogIO.Set(logItem);
                return logItem;
            }
            else
            {
                var log = new LogItem();
                log.Timestamp = DateTime.Now;
                log.Usuario = usuario;
                log.IntID = esquema.ID;
                log.Tipo = "ESQUEMA";
                // Comma-separated KEY=value pairs; a null nullable field such as DateTo or
                // Frecuencia turns into an empty value, since Nullable.ToString returns an empty
                // string.
                log.Data = "AGE_AGENDA_NUM=" + esquema.AgendaID.ToString() + ",DIA_N=" + esquema.DiaSemana.ToString() + ",ID_ESPACIO_FISICO_NUM=" + esquema.EspacioFisicoID.ToString() + ",FECHA_DESDE=" + esquema.DateFrom.ToString() + ",FECHA_HASTA=" + esquema.DateTo.ToString() + ",HORA_DESDE=" + esquema.HoraDesde.ToString() + ",HORA_HASTA=" + esquema.HoraHasta.ToString() + ",FORMA_ATENCION=" + esquema.FormaAtencion.ToString() + ",FRECUENCIA=" + esquema.Frecuencia.ToString() + ",USUARIO=" + usuario;
                log.Operacion = operacion;
                log.Success = false;

                // Keeping the ID returned by Set lets the second call refer to the same stored
                // entry.
                log.ID = LogIO.Set(log);
                return log;
            }
        }
    }
}
