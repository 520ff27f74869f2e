/*
 * Runs the reception queue (RecepcionCola) for appointments (citas) over one database context. It
 * checks patients in, moves queue rows through their states, stores attachments and creates citas
 * from sessions. Both check-in methods follow the same path. If the cita's latest row is active,
 * that row is reused. Otherwise an automatic check-in is tried, which confirms the cita as
 * ConfirmadoEnEspera with a row marked AtendidoOK; if any check fails, the row goes EnCola at a
 * reception picked from the cita's consulting room or from the site's spontaneous-demand
 * receptions. Every IO object and repository shares _dbContext's connection and transaction.
 * Llamar, LlamarPorMedico, Atender, AtenderPorMedico, CitaCancelada, DevolverALaCola and
 * DemandaEspontanea begin and commit their own transaction, GuardarAdjuntos only commits at its
 * end, and the other methods do neither.
 */
using System;
using System.CodeDom;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using log4net;
using Zenmevo.ValdeRix.Exceptions;
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services.Acts;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using static Zenmevo.Webfeel.Models.Eligibility;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System.IO;
using System.Xml.Linq;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Services.Turnos
{
    /// <summary>
    /// Every IO object and repository created in these methods is built from _dbContext, so their
    /// reads and writes share its connection and current transaction.
    /// </summary>
    public class RecepcionService : ServiceWithDbContext
    {
        /// <summary>
        /// Injected external patient services. They decide whether a cita may be auto checked in
        /// (EsAutocheckeable), run the PreCheckin preconditions and request authorization in
        /// DoFullCheckin.
        /// </summary>
        readonly ExternalIO.Services.PacientesExternalServices pacientesExternalServices;
        /// <summary>
        /// Built over the same context in the constructor. The asynchronous check-in uses it to
        /// resolve the provider for a cita when none is stored yet.
        /// </summary>
        readonly PrestadorServices prestadorServices;
        /// <summary>
        /// Chosen by the caller. SIMPLE_CHECKIN confirms without external authorization,
        /// FULL_CHECKIN needs eligibility and authorization, and NO_CHECKIN leaves the automatic
        /// path off, so the patient is queued unless the asynchronous bypass flag is set.
        /// </summary>
        public enum CheckInType
        {
            NO_CHECKIN, SIMPLE_CHECKIN, FULL_CHECKIN
        }
        /// <summary>
        /// Used only by the asynchronous FULL check-in, to generate a payment voucher when the site
        /// enables it.
        /// </summary>
        private BonoService bonoService;
        /// <summary>
        /// Supplies the observation texts that the asynchronous check-in records when it falls
        /// back. The last failure reached overwrites earlier ones.
        /// </summary>
        public CitaObservaciones citaObservaciones = new CitaObservaciones();

        /// <summary>
        /// Only the asynchronous check-in checks this set. A cita in any other state makes it throw
        /// EstadoCitaNoValido, while the synchronous check-in does not check the state.
        /// </summary>
        readonly HashSet<string> EstadosAptosCheckin = new HashSet<string>()
        {
            CitaEstados.Asignado,
            CitaEstados.Preconfirmado,
            CitaEstados.Reservado
        };

        /// <summary>
        /// The provider and voucher services are created here over the same dBContext, so they join
        /// whatever transaction it holds.
        /// </summary>
        public RecepcionService(DBContext dBContext, ExternalIO.Services.PacientesExternalServices pacientesExternalServices) : base(dBContext)
        {
            this.pacientesExternalServices = pacientesExternalServices;
            this.prestadorServices = new PrestadorServices(dBContext);
            this.bonoService = new BonoService(dBContext);
        }

        public IEnumerable<RecepcionColaItem> GetColas(int idSede, IEnumerable<string> estados, int? idRecepcion = null,
            DateTime? desde = null, DateTime? hasta = null)
        {
            // With no range given, the window is the whole current day: midnight to one
            // millisecond before the next midnight, which is 23:59:59.999.
            if (!desde.HasValue) desde = DateTime.Today;
            if (!hasta.HasValue) hasta = DateTime.Today.AddDays(1).AddMilliseconds(-1);
            // No patient filter is passed here (null in the fourth position), unlike
            // GetColaPacienteHoy.
            return new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction).GetColas(idSede, estados,
                idRecepcion, null, desde, hasta);
        }
        
        /// <summary>
        /// Only the calendar day of fecha counts. A fecha at 15:30 gives a window from that day's
        /// 00:00 to 23:59:59.999, and a null fecha means today. A null idSede searches every site.
        /// </summary>
        public IEnumerable<RecepcionColaItem> GetColaPacienteHoy(int idPaciente, int? idSede = null, DateTime? fecha = null)
        {
            DateTime desde, hasta;
            if (fecha.HasValue)
            {
                desde = fecha.Value.Date;
            }
            else
            {
                desde = DateTime.Today;
            }
            hasta = desde.AddDays(1).AddMilliseconds(-1);
            return new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction).GetColas(idSede, null, null, idPaciente, desde, hasta);
        }

        public RecepcionColaItem GetColaItem(int id)
        {
            return new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction).Get(id);
        }

        /// <summary>
        /// Obtengo el último elemento de la cola de recepción para la cita
        /// </summary>
        public RecepcionColaItem GetColaItemByCita(int IdCita, bool useCollate = false)
        {
            // A cita can have several rows, one per check-in attempt. The one with the highest
            // NroOrden is taken as the latest, and the result is null if there are none.
            return new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction)
                .GetByCita(IdCita, useCollate)
                .OrderByDescending(i => i.NroOrden)
                .FirstOrDefault();
        }

        public IEnumerable<RecepcionColaItem> GetColaItemByCitaHistorico(int IdCita, bool useCollate = false)
        {
            return new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction)
                .GetByCitaHistorico(IdCita, useCollate);
        }

        /// <summary>
        /// Looks up the reception(s) related to a physical space. Both check-ins pass the space ID
        /// as an invariant-culture string.
        /// </summary>
        public IEnumerable<EspacioFisico> GetRecepcionByConsultorio(string idConsultorio)
        {
            return new EspacioFisicoIO(_dbContext.Connection, _dbContext.Transaction).GetRecepcionByConsultorio(idConsultorio);
        }

        public IEnumerable<EspacioFisico> GetRecepcionDemandaEspontanea(int idSede, bool useCollate = false)
        {
            // Spontaneous-demand receptions are found under the key "demanda-espontanea-" plus the
            // site id. For example, site 12 gives "demanda-espontanea-12", the same key
            // DemandaEspontanea builds.
            return new EspacioFisicoIO(_dbContext.Connection, _dbContext.Transaction).GetRecepcionByConsultorio("demanda-espontanea-" + idSede.ToString(System.Globalization.CultureInfo.InvariantCulture), useCollate);
        }

        /// <summary>
        /// Chequeo al paciente en los consultorios según la cita.
        /// </summary>
        public RecepcionColaItem DoCheckInConsultorios
            (int IdCita, bool traeEstudios, string usuario, CheckInType checkInType, int? IdSesion = null, string sistemaExterno = null, bool useCollate = false)
        {

            var webfeelRepo = new WebfeelRepository(_dbContext);
            var citasService = new CitasService(_dbContext);
            // The latest row for the cita decides whether anything is written at all.
            var itemOld = webfeelRepo.Turnos.RecepcionCola.GetByCita(IdCita, useCollate)
                .OrderByDescending(i => i.NroOrden).FirstOrDefault();
            // If that row is active, a repeated check-in returns it with the cita reloaded and
            // writes nothing, so callers can retry without creating duplicate rows.
            if (itemOld?.IsActive == true)
            {
                itemOld.Cita = webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO
                {
                    idCita = IdCita,
                    TraerDatos = TraerDatos.Descripciones
                }, false, useCollate).Single();
                return itemOld;
            }

            // Single throws unless exactly one cita matches the id.
            var cita = webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO
            {
                idCita = IdCita,
                TraerDatos = TraerDatos.Descripciones
            }, false, useCollate).Single();
            // These are the agenda's breaks on the cita's date that affect its first agendable,
            // specialty, site and time. The Where is deferred, so it runs again each time recesos
            // is enumerated: once for ExtraInfo and once for Any.
            var recesos = webfeelRepo.Turnos.Recesos.GetRecesosByAgenda(cita.Agenda.ID, cita.Fecha, cita.Fecha).Where(r => r.Afecta(cita.Agenda.Agendables.First().EntRoleID, cita.Especialidad.EntRoleID, cita.Agenda.Sede.EntRoleID, cita.FechaHora));
            // Called before the coverage and plan ids are read from the first prestación below.
            citasService.CompletarEntRoleIDCoberturas(cita);

            // The patient is loaded with personal data because its documents go into ExtraInfo. A
            // temporary patient is promoted to Paciente and saved before anything else is written.
            var paciente = webfeelRepo.Patients.GetConDatosPers(cita.Pacientes.First().EntRoleID);
            // Si no tiene nro de matrícula, cambiamos a Paciente sin matrícula.
            if (paciente.RoleID == (int)Roles.PacienteTemporario)
            {
                paciente.RoleID = (int)Roles.Paciente;
                paciente.Role = new Role(Roles.Paciente);
                webfeelRepo.EntityRoles.Update(paciente);
            }
            // Replaces the cita's patient list with the loaded patient, so later reads of
            // cita.Pacientes see that object.
            cita.Pacientes = new List<Paciente> { paciente };

            // Coverage, plan and affiliate number all come from the first prestación, and each is
            // null when there is none. The FULL path later calls .Value on idCoberturaCita, so it
            // needs a coverage.
            var idCoberturaCita = cita.Prestaciones?.FirstOrDefault()?.Cobertura?.EntRoleID;
            var idPlanCita = cita.Prestaciones?.FirstOrDefault()?.Plan?.EntRoleID;
            Empresa empresa = null;
            var nroAfiliado = cita.Prestaciones?.FirstOrDefault()?.NroAfiliado;
            string pacienteExtID = null;
            // In multi-company mode the site must map to exactly one company. Single throws on
            // zero or several matches, and both cases become MasDeUnaEmpresaMismaSede. The
            // patient's external id for that company is then looked up and may stay null.
            if (AppConfig.Instance.MultiEmpresa)
            {
                try
                {
                    empresa = webfeelRepo.EmpresaSedes.GetBySede(cita.Agenda.Sede.EntRoleID).Single();
                }
                catch (Exception ex)
                {
                    throw new BusinessException(Textos.MasDeUnaEmpresaMismaSede);
                }
                pacienteExtID = webfeelRepo.EntityRelations
                    .GetExternalIDs(
                        entRoleIDHijo: paciente.EntRoleID,
                        entityIDPadre: empresa.EntityID,
                        relationType: EntityRelationIO.GetRelationType(Roles.Paciente, Roles.Empresa)
                    )
                    .FirstOrDefault()?.ExternalID;
            }
            // Evaluation order: && binds tighter than ||, so this reads (FULL and
            // EsAutocheckeable) or SIMPLE. NO_CHECKIN always gives false. PreCheckin on the next
            // line runs only when that result is true, because && short-circuits.
            var prestacionID = cita.Prestaciones?.FirstOrDefault()?.Prestacion.EntityID;
            var autoCheckIn = checkInType == CheckInType.FULL_CHECKIN 
            && pacientesExternalServices.EsAutocheckeable(idCoberturaCita.Value, cita) 
            || checkInType == CheckInType.SIMPLE_CHECKIN;

            // El chequeo debe cumplir con precondiciones
            autoCheckIn = autoCheckIn && pacientesExternalServices.PreCheckin(cita, pacienteExtID);

            // Every row is built with Servicio "CE" and Letra "C", and ExtraInfo is a JSON
            // snapshot of documents, coverage, plan, affiliate number, external id and break ids.
            // Estado is left unset and Id stays 0 until the row is inserted.
            var item = new RecepcionColaItem
            {
                FechaGenerado = DateTime.Now,
                IdSede = cita.Agenda.Sede.EntRoleID,
                Servicio = "CE",
                Letra = "C",
                FechaEstado = DateTime.Now,
                IdPaciente = cita.Pacientes.First().EntRoleID,
                IdCita = IdCita,
                Cita = cita,
                ExtraInfo = JsonConvert.SerializeObject(new
                {
                    documentoType = paciente.Documentos?.FirstOrDefault()?.Type ?? null,
                    documentoNumber = paciente.Documentos?.FirstOrDefault()?.Value ?? null,
                    idCoberturaCita,
                    idPlanCita,
                    nroAfiliado,
                    PacienteExtID = pacienteExtID,
                    Recesos = recesos.Select(r => r.IDReceso)
                }),
            };

            if (autoCheckIn)
            {
                // An affecting break or a cita without a schema stops the automatic path before
                // any insert. The row then reaches the queue fallback below carrying this comment.
                if (recesos.Any() || cita.Esquema == null)
                {
                    autoCheckIn = false;
                    item.Comentarios = "No existe agenda habilitada";
                }
                else if (checkInType == CheckInType.SIMPLE_CHECKIN)
                {
                    // SIMPLE: the row is inserted already AtendidoOK, and the cita is moved to
                    // ConfirmadoEnEspera through CitasService under the given user. The fallback
                    // is skipped because autoCheckIn stays true.
                    item.Estado = RecepcionColaEstado.AtendidoOK;
                    // Insert en recepcioncola.
                    webfeelRepo.Turnos.RecepcionCola.InsertNuevoTurno(item);
                    cita.Estado = CitaEstados.ConfirmadoEnEspera;
                    cita.FechaHora_Estado = DateTime.Now;
                    citasService.CambiarEstado(cita.ID, cita.Estado, usr: usuario);
                }
                else if (checkInType == CheckInType.FULL_CHECKIN)
                {
                    // The province code is the site's external id in the named external system. It
                    // stays null when sistemaExterno is empty or when no relation exists.
                    string codigoProvincia = null;
                    if (!string.IsNullOrEmpty(sistemaExterno))
                    {
                        var sede = webfeelRepo.Sedes.Get(cita.Agenda.Sede.EntRoleID);
                        var externalIDSede = webfeelRepo.EntityRelations
                            .GetExternalIDs(sistemaExterno, new List<int> { (int)Roles.SistemaExterno }, sede.EntityID, new List<int> { (int)Roles.Sede }, null, null, null)
                            .FirstOrDefault();
                        codigoProvincia = externalIDSede?.ExternalID;
                    }
                    // DoFullCheckin returns whether the check-in succeeded. Whether it already
                    // inserted the row shows in item.Id, which the fallback uses to choose between
                    // insert and update.
                    autoCheckIn = DoFullCheckin(traeEstudios, usuario, citasService, webfeelRepo, cita, idCoberturaCita, empresa, pacienteExtID, nroAfiliado, prestacionID, autoCheckIn, item, codigoProvincia);
                }
            }
            
            if (!autoCheckIn)
            {
                // Fallback: the row goes EnCola at the reception of the cita's physical space when
                // its id is positive, otherwise at the site's first spontaneous-demand reception.
                // If neither lookup finds one, IdRecepcion stays null.
                item.Estado = RecepcionColaEstado.EnCola;
                item.FechaEstado = DateTime.Now;
                var espacioFisico = cita.Esquema?.EspacioFisico?.ID > 0
                    ? GetRecepcionByConsultorio(cita.Esquema.EspacioFisico.ID.ToString(System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault()
                    : GetRecepcionDemandaEspontanea(item.IdSede, useCollate).FirstOrDefault();
                item.IdRecepcion = espacioFisico?.ID;
                item.RecepcionDescrip = espacioFisico?.Descripcion;
                // Id is 0 when nothing was inserted yet (a break, a missing schema, or
                // DoFullCheckin returning false before inserting). A row that DoFullCheckin
                // inserted and then cancelled is updated to EnCola instead.
                if (item.Id == 0)
                {
                    webfeelRepo.Turnos.RecepcionCola.InsertNuevoTurno(item);
                }
                else
                {
                    webfeelRepo.Turnos.RecepcionCola.UpdateEstado(item);
                }
            }
            return item;
        }

         /// <summary>
        /// Chequeo al paciente en los consultorios según la cita.
        /// </summary>
        public async Task<RecepcionColaItem> DoCheckInConsultoriosAsync
        (int IdCita,
         bool traeEstudios,
         string usuario,
         CheckInType checkInType,
         Func<int, int, string, int, int, int, int, string, List<CitaPrestacion>, int, int, string, Task<AuthorizationResponse>> doAutorizacion,
         string defaultPrestacionID,
         int? IdSesion = null,
         string token = null,
         bool hasReception = true,
         bool bypassAutoCheckIn = false,
         bool esAutocheckeable = false,
         IEnumerable<SedeHabilitadaDTO> sedesHabilitadas = null)
        {

            var webfeelRepo = new WebfeelRepository(_dbContext);
            var citasService = new CitasService(_dbContext);

            // Unlike the synchronous version, the cita is loaded before the existing row is
            // checked, because an active row is returned with this cita attached.
            var cita = webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO
            {
                idCita = IdCita,
                TraerDatos = TraerDatos.Descripciones
            }).Single();

            var itemOld = webfeelRepo.Turnos.RecepcionCola.GetByCita(IdCita)
                .OrderByDescending(i => i.NroOrden).FirstOrDefault();

            // An active latest row is returned as it stands, with the description of its reception
            // filled in when it has one. Nothing is written.
            if (itemOld?.IsActive == true)
            {
                if(itemOld.IdRecepcion != null)
                {
                    var espacioFisica = webfeelRepo.EspacioFisico.GetRecepcionByID(itemOld.IdRecepcion.Value);
                    itemOld.RecepcionDescrip = espacioFisica?.Descripcion;
                }

                itemOld.IdCita = IdCita;
                itemOld.Cita = cita;

                return itemOld;
            }
            
            // The state check runs only after the active-row return, so a repeated call on an
            // already checked-in cita still gets its row back.
            if (!EstadosAptosCheckin.Contains(cita.Estado))
            {
                throw new BusinessException(Textos.EstadoCitaNoValido);
            }
            // Same deferred break filter as in the synchronous check-in.
            var recesos = webfeelRepo.Turnos.Recesos.GetRecesosByAgenda(cita.Agenda.ID, cita.Fecha, cita.Fecha).Where(r => r.Afecta(cita.Agenda.Agendables.First().EntRoleID, cita.Especialidad.EntRoleID, cita.Agenda.Sede.EntRoleID, cita.FechaHora));
            citasService.CompletarEntRoleIDCoberturas(cita);

            var paciente = webfeelRepo.Patients.GetConDatosPers(cita.Pacientes.First().EntRoleID);
            // Si no tiene nro de matrícula, cambiamos a Paciente sin matrícula.
            if (paciente.RoleID == (int)Roles.PacienteTemporario)
            {
                paciente.RoleID = (int)Roles.Paciente;
                paciente.Role = new Role(Roles.Paciente);
                webfeelRepo.EntityRoles.Update(paciente);
            }
            cita.Pacientes = new List<Paciente> { paciente };

            // Here a missing coverage or plan on the first prestación throws
            // InvalidOperationException at .Value, before any write.
            int idCoberturaCita = (cita.Prestaciones?.FirstOrDefault()?.Cobertura?.EntRoleID).Value;
            int idPlanCita = (cita.Prestaciones?.FirstOrDefault()?.Plan?.EntRoleID).Value;
            // The first agendable of the agenda is taken as the doctor, and it is passed to
            // provider resolution and authorization.
            var idMedico = cita.Agenda.Agendables.FirstOrDefault().EntRoleID;
            // Single throws if the site maps to zero or several companies. Unlike the synchronous
            // version, this is neither caught nor converted.
            var empresa = webfeelRepo.EmpresaSedes.GetBySede(cita.Agenda.Sede.EntRoleID).Single();
            string prestacionID = cita.Prestaciones?.FirstOrDefault()?.Prestacion.EntityID;

            var citaDWIO = new DWCitasIO(_dbContext.Connection, _dbContext.Transaction);
            // The cita's extension record holds the provider chosen for it. Reading it lets a
            // second attempt reuse that provider instead of resolving it again.
            var isCitaExtension = citaDWIO.Get(IdCita);

            // Holds the reason for the last fallback. It is written to the cita only when there is
            // no reception (hasReception false).
            string NoReceptionObservation = "";

            // Si no aplica el auto check-in, se directamente enviado a la cola de Recepción
            bool autoCheckIn = bypassAutoCheckIn || 
                checkInType == CheckInType.FULL_CHECKIN && pacientesExternalServices.EsAutocheckeable(idCoberturaCita, cita, esAutocheckeable) 
                || checkInType == CheckInType.SIMPLE_CHECKIN;
            
            // autoCheckIn above is bypass or (FULL and EsAutocheckeable) or SIMPLE. Only when all
            // three fail is the not-auto-checkable reason stored here.
            if (!autoCheckIn)
            {
                NoReceptionObservation = citaObservaciones.NoEsAutocheckeable;
            }
            //Prestador
            Prestador Prestador = null;
            // A stored ProviderID is parsed with int.Parse and loaded. Otherwise the provider is
            // resolved from coverage, plan, doctor and company and saved on the extension.
            if(isCitaExtension.Result.ProviderID != null)
            {
               var prestadorRepo = new PrestadorRepository(_dbContext);
               Prestador = prestadorRepo.Get(int.Parse(isCitaExtension.Result.ProviderID));
            }
            else 
            {
                try
                {
                    Prestador = prestadorServices.GetPrestadorCita(idCoberturaCita, idPlanCita, idMedico, empresa.EntRoleID);

                    citaDWIO.UpdateProvider(IdCita, Prestador.EntRoleID.ToString());
                }
                catch (Exception e)
                {
                    LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error(e.Message, e);
                    autoCheckIn = false;
                    NoReceptionObservation = citaObservaciones.FalloCitaUpdateProvider;
                }
            }

            // The external patient id is looked up under the AdmisionEmpresaAuto relation first,
            // then under the plain Empresa relation, and may end up null.
            if (autoCheckIn && empresa != null)
            {
                var pacienteExtID = webfeelRepo.EntityRelations
                    .GetExternalIDs(
                        entRoleIDHijo: paciente.EntRoleID,
                        entityIDPadre: empresa.EntityID,
                        relationType: Zenmevo.Webfeel.IO.EntityRelationIO.GetRelationType(Roles.Paciente, Roles.AdmisionEmpresaAuto)
                    )
                    .FirstOrDefault()?.ExternalID;
                
                //con el valor del pacienteExtID si es null porque es la empresa interna optiene el valor desde otra realizción
                if (pacienteExtID == null)
                    pacienteExtID = webfeelRepo.EntityRelations
                    .GetExternalIDs(
                        entRoleIDHijo: paciente.EntRoleID,
                        entityIDPadre: empresa.EntityID,
                        relationType: Zenmevo.Webfeel.IO.EntityRelationIO.GetRelationType(Roles.Paciente, Roles.Empresa)
                    )
                    .FirstOrDefault()?.ExternalID;

                // El chequeo debe cumplir con precondiciones
                try
                {
                    // With bypass, PreCheckin is not called because || short-circuits. A false
                    // result or an exception both give the fallback with the PreCheckin failure
                    // reason; the exception is also logged.
                    autoCheckIn = bypassAutoCheckIn || pacientesExternalServices.PreCheckin(cita, pacienteExtID);
                    if (!autoCheckIn)
                    {
                        NoReceptionObservation = citaObservaciones.FalloExternalServicePreCheckin;
                    }
                }
                catch(Exception e)
                {
                    autoCheckIn = false;
                    NoReceptionObservation = citaObservaciones.FalloExternalServicePreCheckin;
                    LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType).Error("Error en el PreCheckin", e);
                }
            }
            // The affiliate number comes from the first prestación and, if that is null, from the
            // patient's first coverage.
            string nroAfiliado = cita.Prestaciones?.FirstOrDefault()?.NroAfiliado ?? paciente.Coberturas.FirstOrDefault().NroAfiliado;

            // Same row shape as the synchronous check-in, except that ExtraInfo carries no
            // external patient id here.
            var item = new RecepcionColaItem
            {
                FechaGenerado = DateTime.Now,
                IdSede = cita.Agenda.Sede.EntRoleID,
                Servicio = "CE",
                Letra = "C",
                FechaEstado = DateTime.Now,
                IdPaciente = cita.Pacientes.First().EntRoleID,
                IdCita = IdCita,
                Cita = cita,
                ExtraInfo = JsonConvert.SerializeObject(new
                {
                    documentoType = paciente.Documentos?.FirstOrDefault()?.Type ?? null,
                    documentoNumber = paciente.Documentos?.FirstOrDefault()?.Value ?? null,
                    idCoberturaCita,
                    idPlanCita,
                    nroAfiliado,
                    Recesos = recesos.Select(r => r.IDReceso)
                }),
            };

            if (autoCheckIn)
            {
                // An affecting break or a missing schema switches to the fallback with the
                // NoHayAgendaHabilitada observation, before any insert.
                if (recesos.Any() || cita.Esquema == null)
                {
                    autoCheckIn = false;
                    NoReceptionObservation = citaObservaciones.NoHayAgendaHabilitada;
                    item.Comentarios = "No existe agenda habilitada";
                }
                else if (checkInType == CheckInType.SIMPLE_CHECKIN)
                {
                    // SIMPLE: same as the synchronous path. The row is inserted AtendidoOK and the
                    // cita is confirmed under the given user.
                    item.Estado = RecepcionColaEstado.AtendidoOK;
                    // Insert en recepcioncola.
                    webfeelRepo.Turnos.RecepcionCola.InsertNuevoTurno(item);
                    cita.Estado = CitaEstados.ConfirmadoEnEspera;
                    cita.FechaHora_Estado = DateTime.Now;
                    citasService.CambiarEstado(cita.ID, cita.Estado, usr: usuario);
                }
                else if (checkInType == CheckInType.FULL_CHECKIN)
                {
                    // FULL: the row is inserted as Validando before the awaited authorization.
                    // This gives it an Id, so the UpdateEstado at the end of this branch and the
                    // fallback's insert-or-update both act on that row.
                    item.Estado = RecepcionColaEstado.Validando;
                    webfeelRepo.Turnos.RecepcionCola.InsertNuevoTurno(item);

                    // When bypassing, Autorizacion is null, and the next line must not read it. It
                    // doesn't, because "bypassAutoCheckIn ||" short-circuits before
                    // Autorizacion.IsAuthorized is touched. Keep that operand first. A missing
                    // IsAuthorized counts as not authorized.
                    AuthorizationResponse Autorizacion = bypassAutoCheckIn ? null : await doAutorizacion(Prestador.EntRoleID, idMedico, usuario, paciente.EntRoleID, idCoberturaCita, idPlanCita, cita.Especialidad.EntRoleID, nroAfiliado, cita.Prestaciones.ToList(), cita.Agenda.Sede.EntRoleID, IdCita, token);
                    autoCheckIn = bypassAutoCheckIn || Autorizacion.IsAuthorized.GetValueOrDefault();

                    // On authorization, or with bypass, the row becomes AtendidoOK and the cita
                    // ConfirmadoEnEspera. The cita's new state is written only after the optional
                    // voucher is generated.
                    if (autoCheckIn)
                    {
                        item.Estado = RecepcionColaEstado.AtendidoOK;
                        item.FechaEstado = DateTime.Now;
                        cita.Estado = CitaEstados.ConfirmadoEnEspera;
                        cita.FechaHora_Estado = DateTime.Now;

                        // Crear bonos si correspondiera
                        var _prestacionID = ((prestacionID == null || prestacionID == "0")) ? defaultPrestacionID : prestacionID;
                        
                        // The voucher needs the authorization response, so it is skipped under
                        // bypass. It also requires the cita's site to appear in sedesHabilitadas
                        // with HabilitarBono set; a null list yields false through "?.Any(...) ==
                        // true".
                        if (!bypassAutoCheckIn)
                        {
                            if (sedesHabilitadas?.Any(s => s.EntRoleId == cita.Agenda.Sede.EntRoleID && s.HabilitarBono) == true)
                            { // Si la sede está habilitada para bono de pago, se genera en ese pasó.
                            
                                // The ticket number is the letter plus NroOrden as it stands on
                                // the item after insertion, for example "C" and 37 give "C37".
                                // When the patient has no CondicionIVA, the consumer-final value
                                // is sent, as its integer code in text.
                                bonoService.GenerarBonoMulti(
                                    IdCita: cita.ID,
                                    CondicionIVA: Autorizacion.CondIVA,
                                    CodAutorizacion: Autorizacion.AuthorizationControlCode,
                                    NroTicket: item.Letra + item.NroOrden.ToString(),
                                    CodServicio: "4099",
                                    CoberturaID: idCoberturaCita,
                                    PrestacionID: _prestacionID,
                                    ivaPaciente: paciente.CondicionIVA.HasValue ? ((int)paciente.CondicionIVA.Value).ToString() : ((int)CondicionesIVA.ConsumidorFinal).ToString(),
                                    cuitcuil: paciente.CUIT);
                            }
                        }

                        citasService.CambiarEstado(cita.ID, cita.Estado, usr: usuario);
                    }
                    else
                    {
                        // Without a reception desk there is no queue to fall back to. The row is
                        // marked AtendidoOK and the block below confirms the cita, recording the
                        // observation on it.
                        if(!hasReception)
                        {
                            NoReceptionObservation = citaObservaciones.NoTieneElegibilidad;
                            item.Estado = RecepcionColaEstado.AtendidoOK;
                            item.FechaEstado = DateTime.Now;
                            autoCheckIn = false;
                        }
                        else
                        {
                            // With a reception, the denied row is stored as Cancelado by the
                            // UpdateEstado below. The fallback then finds a non-zero Id and
                            // updates the same row to EnCola, while the comment with the affiliate
                            // number stays on it.
                            item.Estado = RecepcionColaEstado.Cancelado;
                            item.FechaEstado = DateTime.Now;
                            autoCheckIn = false;
                        }
                        item.Comentarios = "No aprueba elegibilidad: " + nroAfiliado;
                    }

                    // Persists whichever state the authorization outcome left on the row:
                    // AtendidoOK, Cancelado, or AtendidoOK without a reception.
                    webfeelRepo.Turnos.RecepcionCola.UpdateEstado(item);
                }
            }
            
            if (!autoCheckIn)
            {
                // Without a reception there is no queue to join, so the cita is confirmed anyway,
                // with the stored reason as its observation. Only the cita is written here; the
                // row keeps whatever was last persisted for it.
                if (!hasReception)
                {
                    item.Estado = RecepcionColaEstado.AtendidoOK;
                    item.FechaEstado = DateTime.Now;
                    cita.Estado = CitaEstados.ConfirmadoEnEspera;
                    cita.FechaHora_Estado = DateTime.Now;
                    citasService.CambiarEstado(cita.ID, cita.Estado, observacion: NoReceptionObservation, usr: usuario);
                    
                }
                else
                {
                    // With a reception, the row goes EnCola at the reception of the cita's
                    // physical space, or else at the site's first spontaneous-demand reception. It
                    // is inserted when Id is 0 and updated when the FULL branch already inserted
                    // it.
                    item.Estado = RecepcionColaEstado.EnCola;
                    item.FechaEstado = DateTime.Now;
                    var espacioFisico = cita.Esquema?.EspacioFisico?.ID > 0
                        ? GetRecepcionByConsultorio(cita.Esquema.EspacioFisico.ID.ToString(System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault()
                        : GetRecepcionDemandaEspontanea(item.IdSede).FirstOrDefault();
                    item.IdRecepcion = espacioFisico?.ID;
                    item.RecepcionDescrip = espacioFisico?.Descripcion;
                    if (item.Id == 0)
                    {
                        webfeelRepo.Turnos.RecepcionCola.InsertNuevoTurno(item);
                    }
                    else
                    {
                        webfeelRepo.Turnos.RecepcionCola.UpdateEstado(item);
                    }
                }
            }
            return item;
        }


        /// <summary>
        /// Runs the external part of a FULL synchronous check-in and returns the resulting
        /// autoCheckIn. The caller passes autoCheckIn as true, so the result is false only on a
        /// skipped precondition, a denied authorization or an ExternalException.
        /// </summary>
        private bool DoFullCheckin(
            bool traeEstudios,
             string usuario,
             CitasService citasService,
             WebfeelRepository webfeelRepo,
             Cita cita,
             int? idCoberturaCita,
             Empresa empresa,
             string pacienteExtID,
             string nroAfiliado,
             string prestacionID,
             bool autoCheckIn,
             RecepcionColaItem item,
             string codigoProvincia = null)
        {

            if (!string.IsNullOrWhiteSpace(nroAfiliado) && (!AppConfig.Instance.MultiEmpresa || !string.IsNullOrWhiteSpace(pacienteExtID)))
            {
                // The row is inserted as Validando before authorization so that the UpdateEstado
                // at the end of this branch has an Id. If nroAfiliado is blank, or in
                // multi-company mode the external patient id is missing, nothing is inserted here,
                // and the caller queues the item as a new row. Outside multi-company mode the
                // company is the one of the agenda's site, as in the asynchronous check-in.
                empresa = empresa ?? webfeelRepo.EmpresaSedes.GetBySede(cita.Agenda.Sede.EntRoleID).Single();
                item.Estado = RecepcionColaEstado.Validando;
                webfeelRepo.Turnos.RecepcionCola.InsertNuevoTurno(item);

                // Maps the cita's specialty to the company's external specialty id sent to the
                // financier. It may be null when no relation exists.
                var idControlFinanciador = webfeelRepo.EntityRelations
                    .GetExternalIDs(
                        entRoleIDHijo: cita.Especialidad.EntRoleID,
                        entityIDPadre: empresa.EntityID,
                        relationType: Zenmevo.Webfeel.IO.EntityRelationIO.GetRelationType(Roles.Especialidad, Roles.Empresa)
                    )
                    .FirstOrDefault()?.ExternalID;
                // Authorization is always requested for one unit of the fixed prestación code
                // "420101". The cita's own prestación is used only later, in the external
                // confirmation.
                var lastResult = pacientesExternalServices.DoAutorizacion(
                        IdCobertura: idCoberturaCita.Value,
                        NroAfiliado: nroAfiliado,
                        idEspecialidad: idControlFinanciador,
                        idPrestacion: "420101",
                        empresa: empresa,
                        cantidad: 1,
                        IsAuthorizationCheck: false,
                        codigoProvincia: codigoProvincia);
                // On success, contenido is cast to WSResponse, whose CondIva and
                // IdControlFinanciador feed the external confirmation.
                if (lastResult.success)
                {
                    WSResponse autorizacion = (WSResponse)lastResult.contenido;
                    // Only with external IO configured is the turn confirmed outside and the row
                    // set to AtendidoOK. Without it, the row keeps the Validando state while the
                    // cita is still confirmed below.
                    if (AppConfig.Instance.HayExternalIO)
                    {
                        try
                        {
                            var externalTurnoService = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext);
                            var externalIO = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalIO(_dbContext.Connection);
                            var externalCita = externalTurnoService.ConvertTurno(cita, empresa.EntityID);
                            externalIO.ConfirmarTurno(externalCita, traeEstudios, autorizacion.CondIva, autorizacion.IdControlFinanciador
                            , empresa, _dbContext.Connection, _dbContext.Transaction, item, prestacionID);
                            item.Estado = RecepcionColaEstado.AtendidoOK;
                            item.FechaEstado = DateTime.Now;   
                        }
                        catch (ExternalException e)
                        {
                            item.Estado = RecepcionColaEstado.Cancelado;
                            item.FechaEstado = DateTime.Now;
                            item.Comentarios = "ExternalIO.ConfirmarTurno error: " + e.Message;
                            autoCheckIn = false;
                        }
                    }

               
                    // The cita is confirmed only if the external confirmation did not fail.
                    if (autoCheckIn)
                    {
                        cita.Estado = CitaEstados.ConfirmadoEnEspera;
                        cita.FechaHora_Estado = DateTime.Now;;
                        citasService.CambiarEstado(cita.ID, cita.Estado,usr:usuario);
                    }
                }
                else
                {
                    // A denied authorization cancels the row with the affiliate number in its
                    // comment. The caller then updates the row to EnCola.
                    item.Estado = RecepcionColaEstado.Cancelado;
                    item.FechaEstado = DateTime.Now;
                    item.Comentarios = "No aprueba elegibilidad: " + nroAfiliado;
                    autoCheckIn = false;
                }

                // Persists the row's final state. The caller's fallback may update it again.
                webfeelRepo.Turnos.RecepcionCola.UpdateEstado(item);
            }
            else
            {
                // Nothing was inserted, so the caller queues the item as a new row.
                autoCheckIn = false;
            }

            return autoCheckIn;
        }


        /// <summary>
        /// Calls a queued patient to a desk. Only an EnCola row can be called; any other state
        /// throws PacienteYaFueLlamado. The row's state, desk and state time are written inside
        /// this method's own transaction.
        /// </summary>
        public void Llamar(int idColaItem, int idPuesto, string usuario)
        {
            _dbContext.BeginTransaction();
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            var colaItem = recepcionCola.Get(idColaItem);
            if (colaItem.Estado == RecepcionColaEstado.EnCola)
            {
                colaItem.Estado = RecepcionColaEstado.Llamado;
                colaItem.IdPuesto = idPuesto;
                colaItem.FechaEstado = DateTime.Now;
                recepcionCola.UpdateEstado(colaItem);
            }
            else
            {
                throw new BusinessException(Textos.PacienteYaFueLlamado);
            }
            _dbContext.CommitTransaction();
        }

        /// <summary>
        /// A doctor can call a patient whose row is EnCola, EnAtencion or AtendidoOK. It becomes
        /// LlamadoPorMedico, and the changed row is returned after commit.
        /// </summary>
        public RecepcionColaItem LlamarPorMedico(int idColaItem, int idPuesto, string usuario)
        {
            _dbContext.BeginTransaction();
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            var colaItem = recepcionCola.Get(idColaItem);
            if (colaItem.Estado == RecepcionColaEstado.EnCola || colaItem.Estado == RecepcionColaEstado.EnAtencion ||
                colaItem.Estado == RecepcionColaEstado.AtendidoOK)
            {
                colaItem.Estado = RecepcionColaEstado.LlamadoPorMedico;
                // With desk 0, the desk becomes the physical space of the cita's schema, so the
                // loaded row must carry its cita with Esquema. The reception is left unchanged.
                if (idPuesto == 0)
                {
                    colaItem.IdPuesto = colaItem.Cita.Esquema.EspacioFisico.ID;
                }
                else
                {
                    colaItem.IdPuesto = idPuesto;
                    var webfeelRepository = new WebfeelRepository(_dbContext);
                    // With an explicit desk, the room must have a "recepcion-consultorios"
                    // relation. The row's reception becomes the EspacioFisico entity role of that
                    // relation's entity. An unrelated room throws.
                    var consultorioRecepcion =
                        webfeelRepository.EntityRelations.Get(null, (int)Roles.EspacioFisico, idPuesto.ToString(),
                            RelationType: "recepcion-consultorios")
                            .FirstOrDefault();
                    if(consultorioRecepcion == null)
                    {
                        throw new BusinessException("El consultorio no se encuentra asociado a una recepción");
                    }
                    colaItem.IdRecepcion = webfeelRepository.EntityRoles.GetEntRoleID<EntityRole>(Roles.EspacioFisico,
                        consultorioRecepcion.EntityID);
                }
                colaItem.FechaEstado = DateTime.Now;
                recepcionCola.UpdateEstado(colaItem);
            }
            else
            {
                throw new BusinessException(Textos.PacienteYaFueLlamado);
            }
            _dbContext.CommitTransaction();
            return colaItem;
        }

        /// <summary>
        /// Moves the row to EnAtencion whatever its current state. A null idPuesto keeps the desk
        /// already stored.
        /// </summary>
        public RecepcionColaItem Atender(int idColaItem, int? idPuesto = null, bool useCollate = false)
        {
            _dbContext.BeginTransaction();
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            var colaItem = recepcionCola.Get(idColaItem, useCollate);
            colaItem.Estado = RecepcionColaEstado.EnAtencion;
            colaItem.FechaEstado = DateTime.Now;
            if (idPuesto != null)
            {
                colaItem.IdPuesto = idPuesto;
            }
            recepcionCola.UpdateEstado(colaItem);
            _dbContext.CommitTransaction();
            return colaItem;
        }

        /// <summary>
        /// Only a row in LlamadoPorMedico can move to RecibidoPorMedico; any other state throws.
        /// </summary>
        public RecepcionColaItem AtenderPorMedico(int idColaItem, int? idPuesto = null)
        {
            _dbContext.BeginTransaction();
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            var colaItem = recepcionCola.Get(idColaItem);
            if (colaItem.Estado == RecepcionColaEstado.LlamadoPorMedico)
            {
                colaItem.Estado = RecepcionColaEstado.RecibidoPorMedico;
                colaItem.FechaEstado = DateTime.Now;
                if (idPuesto != null)
                {
                    colaItem.IdPuesto = idPuesto;
                }
                recepcionCola.UpdateEstado(colaItem);
            }
            else
            {
                throw new BusinessException("El paciente no fue llamado por médico");
            }
            _dbContext.CommitTransaction();
            return colaItem;
        }

        /// <summary>
        /// Persists a row whose final state the caller has already set on it, stamping a new state
        /// time. It opens no transaction of its own.
        /// </summary>
        public void Atendido(RecepcionColaItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // A row still EnAtencion is rejected with EstadoInvalido.
            if (item.Estado == RecepcionColaEstado.EnAtencion ||
                (item.Estado == RecepcionColaEstado.EnCola && item.Estado == RecepcionColaEstado.Llamado))
            {
                throw new BusinessException(Textos.EstadoInvalido);
            }

            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            item.FechaEstado = DateTime.Now;
            recepcionCola.UpdateEstado(item);

            // When the billing API is enabled, a CitaPrestacion carrying the queue row's Id is
            // sent with empty strings for the remaining arguments. The bonos service comes from
            // NoExternalIO.
            var bonosExternalService = new NoExternalIO().GetBonosExternalService(_dbContext.Connection);
            var prestacionPrecio = new CitaPrestacion();
            prestacionPrecio.ID = item.Id;
            if (AppConfig.Instance.UseFacturacionAPI)
                bonosExternalService.EnviarBonoFromPrestacion(prestacionPrecio, "", "", "", "");
        }

        /// <summary>
        /// Confirms the cita from reception: the row becomes AtendidoOK, and the cita
        /// ConfirmadoEnEspera through CitasIO with no reason (null). It then sends the same billing
        /// call as Atendido. No transaction is opened here.
        /// </summary>
        public void CitaConfirmada(int id, string usuario, bool useCollate = false)
        {
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            var item = recepcionCola.Get(id, useCollate);
            item.Cita.Estado = CitaEstados.ConfirmadoEnEspera;
            item.Cita.FechaHora_Estado = DateTime.Now;
            item.Estado = RecepcionColaEstado.AtendidoOK;
            item.FechaEstado = DateTime.Now;
            recepcionCola.UpdateEstado(item);
            var citasRepo = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            citasRepo.UpdateEstado(item.Cita, null, usuario);

            var bonosExternalService = new NoExternalIO().GetBonosExternalService(_dbContext.Connection);
            var prestacionPrecio = new CitaPrestacion();
            prestacionPrecio.ID = item.Id;
            if (AppConfig.Instance.UseFacturacionAPI)
                bonosExternalService.EnviarBonoFromPrestacion(prestacionPrecio, "", "", "", "");
        }

        /// <summary>
        /// Cancels both the row and its cita, saving the row first. The comments are also appended
        /// to the cita's observation, separated by "\n\r" when it already holds text: "A" plus "B"
        /// gives "A\n\rB", and an empty or null observation just gets "B".
        /// </summary>
        public void CitaCancelada(int id, string usuario, string motivo, string comentarios)
        {
            _dbContext.BeginTransaction();
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            var item = recepcionCola.Get(id);
            item.Cita.Estado = CitaEstados.Cancelado;
            item.Cita.FechaHora_Estado = DateTime.Now;
            item.Estado = RecepcionColaEstado.Cancelado;
            item.FechaEstado = DateTime.Now;
            item.Comentarios = comentarios;
            recepcionCola.UpdateEstado(item);
            item.Cita.Observacion += (string.IsNullOrWhiteSpace(item.Cita.Observacion) ? comentarios : "\n\r" + comentarios);
            var citasRepo = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            // The cancellation reason goes to the cita's state change together with the user.
            citasRepo.UpdateEstado(item.Cita, motivo, usuario);
            _dbContext.CommitTransaction();
        }

        /// <summary>
        /// Sets the row to AtendidoOK and writes only the row. The cita's state and time are
        /// changed on the returned object but are not written here.
        /// </summary>
        public RecepcionColaItem DevolverALaCola(int id, bool useCollate = false)
        {
            _dbContext.BeginTransaction();
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            var item = recepcionCola.Get(id, useCollate);
            item.Cita.Estado = CitaEstados.ConfirmadoEnEspera;
            item.Cita.FechaHora_Estado = DateTime.Now;
            item.Estado = RecepcionColaEstado.AtendidoOK;
            item.FechaEstado = DateTime.Now;
            recepcionCola.UpdateEstado(item);
            _dbContext.CommitTransaction();
            return item;
        }

        /// <summary>
        /// Adds a spontaneous-demand row inside its own transaction. The patient comes from the
        /// given cita, or else from a document search.
        /// </summary>
        public void DemandaEspontanea(RecepcionColaItem item, string nroDocPaciente, EspacioFisico espacioFisico = null)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            _dbContext.BeginTransaction();
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);
            // A cita id without a loaded cita takes precedence. The cita is loaded with First and
            // its first patient becomes the row's patient.
            if (item.IdCita != null && item.Cita == null)
            {
                var citasRepo = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
                var cita = citasRepo.Get(new CriterioBuscaCitasDTO { idCita = item.IdCita.Value }).First();
                item.Cita = cita;
                item.IdPaciente = cita.Pacientes?.FirstOrDefault()?.EntRoleID;
            }
            else if (!string.IsNullOrWhiteSpace(nroDocPaciente))
            {
                // The document search runs only when no patient is set, and the first match is
                // used. With no match IdPaciente stays null and the row is still inserted.
                if (item.IdPaciente == null)
                {
                    var patientRepo = new PatientRepository(_dbContext);
                    var paciente = patientRepo.Search(nroDocPaciente, null, null, null).FirstOrDefault();
                    if (paciente != null)
                    {
                        item.IdPaciente = paciente.EntRoleID;
                    }
                }
            }

            EspacioFisico espacioFisicaDemandaEspontanea = null;
            var recepcionConsultorioIO = new EspacioFisicoIO(_dbContext.Connection, _dbContext.Transaction);
            // With no space given, the site's spontaneous-demand receptions are compared by how
            // many rows each has in EnAtencion, Llamado or EnCola.
            if (espacioFisico == null)
            {
                var recepcionesDemandaEspontaneaSede = recepcionConsultorioIO.GetRecepcionByConsultorio("demanda-espontanea-" + item.IdSede);

                var colaRecepciones = new Dictionary<EspacioFisico, int>();
                for (int ir = 0; ir < recepcionesDemandaEspontaneaSede.Count(); ir++)
                {
                    var colaSede = recepcionCola.GetColas(
                        item.IdSede,
                        estados: new[] { RecepcionColaEstado.EnAtencion, RecepcionColaEstado.Llamado, RecepcionColaEstado.EnCola },
                        idRecepcion: recepcionesDemandaEspontaneaSede.ElementAt(ir).ID).Count();
                    colaRecepciones.Add(recepcionesDemandaEspontaneaSede.ElementAt(ir), colaSede);
                }
                // The least-loaded receptions win. Counts A=3, B=1, C=1 give B and C, and one of
                // them is picked at random. With no receptions the dictionary is empty, so the
                // filter never evaluates Min and the Any check throws Turnos_NoExistenRecepciones.
                var recepcionesDemEspMin = colaRecepciones.Where(x => x.Value == colaRecepciones.Values.Min()).Select(y => y.Key);
                if (!recepcionesDemEspMin.Any())
                {
                    throw new BusinessException(Textos.Turnos_NoExistenRecepciones);
                }
                if (recepcionesDemEspMin.Count() == 1)
                {
                    espacioFisicaDemandaEspontanea = recepcionesDemEspMin.FirstOrDefault();
                }
                else
                {
                    espacioFisicaDemandaEspontanea = recepcionesDemEspMin.ElementAt(new System.Random().Next(recepcionesDemEspMin.Count()));
                }
            }
            else
            {
                // A given space uses its own reception, which may be null and leaves IdRecepcion
                // null.
                espacioFisicaDemandaEspontanea = recepcionConsultorioIO.GetRecepcionByConsultorio(espacioFisico.ID.ToString(System.Globalization.CultureInfo.InvariantCulture)).FirstOrDefault();
            }

            item.IdRecepcion = espacioFisicaDemandaEspontanea?.ID;
            item.RecepcionDescrip = espacioFisicaDemandaEspontanea?.Descripcion;
            recepcionCola.InsertNuevoTurno(item);
            _dbContext.CommitTransaction();
        }

        /// <summary>
        /// Same patient resolution as DemandaEspontanea, but the reception is taken by id, and no
        /// transaction is opened or committed here.
        /// </summary>
        public void NuevoTurnoRecepcion(RecepcionColaItem item, string nroDocPaciente, int idRecepcion)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }
            var recepcionCola = new RecepcionColaIO(_dbContext.Connection, _dbContext.Transaction);

            if (item.IdCita != null && item.Cita == null)
            {
                var citasRepo = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
                var cita = citasRepo.Get(new CriterioBuscaCitasDTO { idCita = item.IdCita.Value }).First();
                item.Cita = cita;
                item.IdPaciente = cita.Pacientes?.FirstOrDefault()?.EntRoleID;
            }
            else if (!string.IsNullOrWhiteSpace(nroDocPaciente))
            {
                if (item.IdPaciente == null)
                {
                    var patientRepo = new PatientRepository(_dbContext);
                    var paciente = patientRepo.Search(nroDocPaciente, null, null, null).FirstOrDefault();
                    if (paciente != null)
                    {
                        item.IdPaciente = paciente.EntRoleID;
                    }
                }
            }

            var recepcionConsultorioIO = new EspacioFisicoIO(_dbContext.Connection, _dbContext.Transaction);
            // An unknown reception id leaves IdRecepcion and its description null, and the row is
            // still inserted.
            var recepcion = recepcionConsultorioIO.GetRecepcionById(idRecepcion);
            
            item.IdRecepcion = recepcion?.ID;
            item.RecepcionDescrip = recepcion?.Descripcion;
            recepcionCola.InsertNuevoTurno(item);
        }

        public async Task GuardarAdjuntos(int idCita, string tipoMatricula, string nroMatricula, int paciente, string usuario, List<Files> adjuntos) 
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);
            var actService = new ActService(_dbContext);
            var acto = Act.NewAct();

            //Se eliminan  los adjuntos y la relacion con la cita
            await EliminarAdjuntosCita(idCita).ConfigureAwait(false);


            // Every existing attachment act of the cita has just been deleted, so this one act
            // replaces them all. An empty list still produces an act with an empty Files element.
            var filesElement = new XElement("Files");
            int consecutivo = 0;
            foreach (var file in adjuntos)
            {
                //Guardar los adjuntos en la DB
                if (file.BinaryData == null)
                {
                    // Files arriving only as Base64 text are decoded into BinaryData before
                    // storage. A file without ID is inserted and gets its new ID; a file with one
                    // is updated.
                    file.BinaryData = Convert.FromBase64String(file.Data);
                }

                if (!file.ID.HasValue)
                {
                    file.ID = webfeelRepo.TblFiles.InsertFile(file);
                }
                else
                {
                    webfeelRepo.TblFiles.UpdateFile(file);
                }
                
                var element = new XElement("File");
                // Extension is the last four characters of the file name, so "scan.pdf" gives
                // ".pdf" and "foto.jpeg" gives "jpeg". FileDesc uses a post-increment counter,
                // which gives "Documento 0", "Documento 1" and so on in list order.
                element.Add(
                    new XElement("FileName", file.FileName),
                    new XElement("Extension", file.FileName.Substring(file.FileName.Length - 4,4)),
                    new XElement("ContentType", file.ContentType),
                    new XElement("URL", null),
                    new XElement("DBID", file.ID),
                    new XElement("NroMatricula", nroMatricula),
                    new XElement("TipoMatricula", tipoMatricula),
                    new XElement("Usuario", usuario),
                    new XElement("idCita", idCita),
                    new XElement("FileCategory", 1),  //CodigoAs : categoria del archivo asociado
                    new XElement("FileDesc", $"Documento {consecutivo++}")//Lo que se usa para mostrar en el front el nombre  del archivo
                );

                filesElement.Add(element);
            }

            var actElement = new XElement("ACT");
            actElement.Add(filesElement);
            var data = new XDocument(actElement);
            // The act is a Fact of type ATTACHMENTS valid from its creation time, with File.xsd as
            // its schema path and the patient as its MainComplement participant.
            acto.ActDateFrom = acto.CreationDT;
            acto.XSDPath = "File.xsd";
            acto.XMLData = data;
            acto.ActTypeID = (int)ActTypes.ATTACHMENTS;

            acto.ActMood = Act.ActMoodType.Fact;
            acto.Participation = new List<Participation> {
                new Participation {
                    ActID = acto.ActID,
                    EntRoleID = paciente,
                    ParticipationType = (int)DefaultTypes.ParticipationType.MainComplement
                }
            };
            
            // Insert returns the new id, and the act is read back so that its ActID links it to
            // the cita as "Cita_Archivo". The context's transaction is committed at the end.
            int actoID = actService.Insert(acto);
            var actoInserted = actService.Get(actoID);
            await webfeelRepo.Turnos.Citas.AddActAsync(idCita, actoInserted.ActID, "Cita_Archivo").ConfigureAwait(false);
            _dbContext.CommitTransaction();
        }
        
       
        /// <summary>
        /// Same act-building as GuardarAdjuntos, keyed by attention id instead of cita, with each
        /// file's type and type id added. It neither deletes earlier acts nor commits.
        /// </summary>
        public async Task GuardarAdjuntosByIDAtencion(string idAtencion, string usuario,int entRoleID, List<Files> adjuntos) 
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);
            var actService = new ActService(_dbContext);
            var acto = Act.NewAct();

            var filesElement = new XElement("Files");
            int consecutivo = 0;
            foreach (var file in adjuntos)
            {
                //Guardar los adjuntos en la DB
                if (file.BinaryData == null)
                {
                    file.BinaryData = Convert.FromBase64String(file.Data);
                }

                if (!file.ID.HasValue)
                {
                    file.ID = webfeelRepo.TblFiles.InsertFile(file);
                }
                else
                {
                    webfeelRepo.TblFiles.UpdateFile(file);
                }
                
                var element = new XElement("File");
                element.Add(
                    new XElement("FileName", file.FileName),
                    new XElement("Extension", file.FileName.Substring(file.FileName.Length - 4,4)),
                    new XElement("ContentType", file.ContentType),
                    new XElement("URL", null),
                    new XElement("TipoArchivo", file.TipoArchivo),
                    new XElement("TipoArchivoId", file.TipoArchivoId),
                    new XElement("DBID", file.ID),
                    new XElement("Usuario", usuario),
                    new XElement("idAtencion", idAtencion),
                    new XElement("FileCategory", 1),  //CodigoAs : categoria del archivo asociado
                    new XElement("FileDesc", $"Documento {consecutivo++}")//Lo que se usa para mostrar en el front el nombre  del archivo
                );

                filesElement.Add(element);
            }

            var actElement = new XElement("ACT");
            actElement.Add(filesElement);
            var data = new XDocument(actElement);
            acto.ActDateFrom = acto.CreationDT;
            acto.XSDPath = "File.xsd";
            acto.XMLData = data;
            acto.ActTypeID = (int)ActTypes.ATTACHMENTS;

            acto.ActMood = Act.ActMoodType.Fact;
            acto.Participation = new List<Participation> {
                new Participation {
                    ActID = acto.ActID,
                    EntRoleID = entRoleID,
                    ParticipationType = (int)DefaultTypes.ParticipationType.MainComplement
                }
            };
            
            int actoID = actService.Insert(acto);
            var actoInserted = actService.Get(actoID);
            await webfeelRepo.Turnos.Citas.AddActByIDAtencionAsync(idAtencion, actoInserted.ActID, "Cita_Archivo").ConfigureAwait(false);
        }
        
        public async Task EliminarAdjuntosCita(int idCita)
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);
            var actService = new ActService(_dbContext);

            // Deletes every ATTACHMENTS act linked to the cita, one awaited call at a time. An
            // empty result deletes nothing.
            var actsAdjuntos =  await webfeelRepo.Turnos.Citas.GetActsAsync(idCita, (int)ActTypes.ATTACHMENTS);
            if (actsAdjuntos.Any())
            {
                foreach (var acts in actsAdjuntos)
                {
                    await actService.Delete(acts.ActID).ConfigureAwait(false);
                }
            }
        }
        public async Task EliminarAdjuntosCitaByIDAtencion(string IDAtencion)
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);
            var actService = new ActService(_dbContext);

            // Same as EliminarAdjuntosCita, but the acts are found by attention id.
            var actsAdjuntos =  await webfeelRepo.Turnos.Citas.GetActsAsyncByIDAtencion(IDAtencion, (int)ActTypes.ATTACHMENTS);
            if (actsAdjuntos.Any())
            {
                foreach (var acts in actsAdjuntos)
                {
                    await actService.Delete(acts.ActID).ConfigureAwait(false);
                }
            }
        }
        public async Task<List<Files>> GetAdjuntosCita(int idCita, bool useCollate = false)
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);
            var actService = new ActService(_dbContext);
            
            // Only the first linked attachment act is converted to files. A cita with none returns
            // null, not an empty list.
            var actoCita =  await webfeelRepo.Turnos.Citas.GetActsAsync(idCita, (int)ActTypes.ATTACHMENTS, useCollate);
            if (actoCita.Any())
            {
                var acto = actService.Get(actoCita.FirstOrDefault().ActID);
                return FilesConverter.ActoToFiles(acto, idCita);
            }
            return null;
        }
        public async Task<List<Files>> GetAdjuntosCitaByIdAtencion(string idAtencion)
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);
            var actService = new ActService(_dbContext);
            
            var actoCita =  await webfeelRepo.Turnos.Citas.GetActsAsyncByIDAtencion(idAtencion, (int)ActTypes.ATTACHMENTS);
            if (actoCita.Any())
            {
                var acto = actService.Get(actoCita.FirstOrDefault().ActID);
                // The attention id is passed to the converter as a number, so a non-numeric
                // idAtencion makes Convert.ToInt32 throw FormatException.
                return FilesConverter.ActoToFiles(acto,Convert.ToInt32(idAtencion));
            }
            return null;
        }
        public async Task<List<FileTypeDTO>> GetFileTypes()
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);
            
            var tiposArchivo = await webfeelRepo.FileType.GetTypeFiles();

            // A null or empty result from the file-type repository is turned into a
            // BusinessException, so callers always receive at least one type.
            if (tiposArchivo == null || !tiposArchivo.Any())
            {
                throw new BusinessException("No estan configurados los tipos de archivos");
            }

            return FileTypeDTO.MapFileTypes(tiposArchivo);
        }

        //...servicio creado para obtener la cita según la sesion.
        public Cita CrearCita(int? IdSesion, DateTime? fecha = null)
        {
            //validación del parámetro recibido. Se controla en otra parte aunque mantenemos la validación acá.
            if (IdSesion == null) throw new BusinessException("Falta indicar el parámetro IdSesion");


            // A missing date means today, and the session is read for that date.
            DateTime? _fecha = fecha ?? DateTime.Today;
            var sesionesRepo = new Zenmevo.ValdeRix.Repositories.Turnos.SesionesRepository(_dbContext);

            //obtengo la sesión
            var sesion = sesionesRepo.GetSesion(IdSesion.Value, _fecha);

            if (sesion == null)
            {
                var idSesion = IdSesion ?? -1;
                throw new BusinessException($"No se ha encontrado la sesion {idSesion}");
            }

            //se usan los valores de la sesion para buscar si el turno no se creó previamente.
            if (sesion.DiaSemana - 1 != (int)_fecha.Value.DayOfWeek || !sesion.CorrespondePeriodicidad(_fecha.Value, 'M'))
            {
                // Reached when the date does not fit the session. DiaSemana counts from 1 while
                // DayOfWeek counts Sunday as 0, so a Monday (DayOfWeek 1) needs DiaSemana 2. The
                // periodicity check runs with 'M' as well.
                var idSesion = IdSesion ?? -1;
                throw new BusinessException($"La fecha de la cita no es válida para la sesión {idSesion}");
            }

            // An existing cita is searched from the given date up to the start of tomorrow, at the
            // session's start time, for the session's patient, effector, site and specialty.
            var dto = new CriterioBuscaCitasDTO
            {
                desde = _fecha,
                hasta = DateTime.Today.AddDays(1), //esto es porque la búsqueda no carga bien la hora hasta en este método.
                hora = sesion.HoraInicio.ToString(), //está en el mismo formato de la base de datos. Esto es hh:mm:ss
                idPaciente = sesion.Paciente,
                idAgendable = sesion.Efector,
                idSede = sesion.Sede,
                idEspecialidad = sesion.Especialidad,
                TraerDatos = TraerDatos.Descripciones
            };

            var citaRepo =
                new Zenmevo.ValdeRix.Repositories.Turnos.CitasRepository(_dbContext); //se instancia el repo

            var citas = citaRepo.GetCitasFiltered(dto); //se buscan las citas

            // If one already exists, the first match is returned and nothing is inserted.
            if (citas.Any())
            {
                return citas.FirstOrDefault();
            }
            else
            {
                Cita cita = null;

                try
                {
                    // Otherwise a cita built from the session for that date, with a fixed source
                    // label, is inserted. Any failure is rethrown as IntuitException carrying the
                    // original message.
                    var repository = new WebfeelRepository(_dbContext);
                    //se crea la cita a partir de los datos de la sesión migrada
                    cita = repository.Turnos.Citas.Insert(sesion.GetCita(_fecha.Value, "TurnosAC2019.WebApi"));
                }
                catch(Exception ex)
                {
                    throw new Zenmevo.ValdeRix.Exceptions.IntuitException("Error al crear la cita a partir de la sesion: " + ex.Message);
                }
                return cita;
            }
        }


    }
}
