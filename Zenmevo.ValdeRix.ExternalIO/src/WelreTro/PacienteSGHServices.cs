/*
 * Moves patients between the internal model and external SGH databases, one database per Empresa,
 * each reached through its own connection from the WelreTro factory. Importing searches every
 * empresa's external database outside the ambient transaction and picks one record. It then
 * converts and creates that record internally, federates it with every record found, and copies
 * that patient's external appointments into matching internal agendas when the slot is free.
 * Creating and updating export the patient to each empresa in turn and collect one error message
 * per failing empresa instead of stopping. Eligibility and authorization wrap web service calls
 * into a Resultado using the CuitSede app setting. Pre-checkin makes sure the patient is
 * federated, checks that the appointment exists externally and reconciles the affiliate number
 * before saving it on the cita.
 */
using Dapper;
using log4net;
using Zenmevo.ValdeRix;
using Zenmevo.ValdeRix.ExternalIO.WelreTro;
using Zenmevo.ValdeRix.ExternalIO.WelreTro.Models;
using Zenmevo.ValdeRix.ExternalIO.IO;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Eligibility;
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Transactions;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    /// <summary>
    /// External connections are opened per call through the factory and disposed by using
    /// declarations, while internal reads and writes share WebfeelDBContext's connection and
    /// transaction.
    /// </summary>
    public class PacienteSGHServices : PacientesExternalServices
    {
        public PacienteSGHServices(DBContext calvitecDBContext) : base(calvitecDBContext)
        {
        }

        /// <summary>
        /// Shared by all methods for external connections and for the SGH patient IO and services;
        /// CreatePatient's search step instead goes through AppConfig.Instance.ExternalIOFactory.
        /// </summary>
        private readonly WelreTroExtIOFactory welreTroExtIOFactory = new WelreTroExtIOFactory();

        /// <summary>
        /// Cobertura ids for which EsAutocheckeable can answer true; any cobertura not listed here
        /// always yields false.
        /// </summary>
        protected readonly HashSet<int> _coberturasCheckinAutomatico = new HashSet<int>
        {
            2072176,
            2072928,
            2073009
        };

        /// <summary>
        /// Especialidad EntRoleIDs that block automatic check-in even when the cobertura is in
        /// _coberturasCheckinAutomatico.
        /// </summary>
        protected readonly HashSet<int> _especialidadesNotCheckInAutomatico= new HashSet<int>
        {
            2043187,
            2043188,
            2043189,
            2043194,
            2043196,
            2043201,
            2043209,
            2043211,
            2043217,
            2043219,
            2043222,
            2043227,
            2043236,
            2043241,
            2043247,
            2043248,
            2043249,
            2043258,
            2043262,
            2043272,
            2043275,
            2043278,
            2043279,
            2043282,
            2043289,
            2043297,
            2043300,
            2043303,
            2043312,
            2043315,
            2043318,
            2043320,
            2043321,
            2043328,
            2043336,
            2043337,
            2043338,
            2043344,
            2043351,
            2043357,
            2043370,
            2043372,
            2043375,
            2043379,
            2043387,
            2043396,
            2043398,
            2043407,
            2043411,
            2043416,
            2043418,
            2043437,
            2043439,
            2043441,
            2043442,
            2043457,
            2043464,
            2043469,
            3730841,
            4673421,
            4683313,
            4735852,
            4777384,
            4802017,
            2043347,
            2043252
        };

        /// <summary>
        /// The cast throws InvalidCastException for any ExternalPatient that is not a PacienteSGH;
        /// conversion runs on the internal connection with a null transaction.
        /// </summary>
        public override Paciente ConvertFromExternal(ExternalPatient externalPatient)
        {
            return PacienteConverter.Convertir((PacienteSGH)externalPatient, this.WebfeelDBContext.Connection, null);
        }

        /// <summary>
        /// Produces a PacienteSGH for the given empresa inside the current internal transaction;
        /// CreatePatient and UpdatePatient reject the result when cobertura_id is 0 or planes is
        /// null.
        /// </summary>
        public override ExternalPatient ConvertFromInternal(Paciente paciente, string empresaID)
        {
            return PacienteConverter.Convertir(paciente, empresaID, this.WebfeelDBContext.Connection, this.WebfeelDBContext.Transaction);
        }


        /// <summary>
        /// Returns null when no empresa holds the document; otherwise creates the internal patient,
        /// federates it and copies its appointments. Any exception on the way is logged and
        /// rethrown as ExternalException carrying only the message, so the original type and stack
        /// are not passed on.
        /// </summary>
        public override Paciente ImportOne(GenericIdentifier identifier, IEnumerable<Empresa> empresas, string systemID, string userID, Empresa empresaPreferida = null)
        {
            ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType);
            log.Debug("voy al GetFromEmpresas.");
            try
            {
                log.Debug($"tipoDoc={identifier.Type}");
                log.Debug($"nroDoc={identifier.Value}");

                log.Debug($"empresas cantidad=" + empresas.ToArray().Length);


                // The internal document type is mapped to its SGH code before searching, because
                // the external tables store SGH codes.
                var tDoc = TipoDocConverter.TipoDocIO.GetSGH(identifier.Type);
                var sghPatients = this.GetFromEmpresas(tDoc.ToString(), identifier.Value, empresas);

                log.Debug($"pasé el GetFromEmpresas. Encontré paciente(s)=" + sghPatients.Any());
                if (!sghPatients.Any())
                    return null;

                // A record from the preferred empresa wins outright; FirstOrDefault leaves null
                // when that empresa had no match, which falls through to scoring.
                var sghPatient = empresaPreferida != null ? sghPatients.FirstOrDefault(p => p.EmpresaID == empresaPreferida.EntityID) : null;
                log.Debug($"GetFromEmpresas. Empresa preferida. PacienteSGH preferido=" + (sghPatient != null));
                // Scores each record by how many of seven fields are filled. Example: cobertura_id
                // 5, a plan and an email score 3 and beat a record with only tel_part, which
                // scores 1. OrderByDescending is stable, so ties keep the order in which empresas
                // were searched.
                if(sghPatient == null)
                    sghPatient = sghPatients.OrderByDescending(p => (p.cobertura_id > 0 ? 1 : 0) +
                                                                    (!string.IsNullOrWhiteSpace(p.planes) ? 1 : 0) +
                                                                    (!string.IsNullOrWhiteSpace(p.nro_afiliado) ? 1 : 0) +
                                                                    (!string.IsNullOrWhiteSpace(p.tel_part) ? 1 : 0) +
                                                                    (!string.IsNullOrWhiteSpace(p.telefono2) ? 1 : 0) +
                                                                    (!string.IsNullOrWhiteSpace(p.email) ? 1 : 0) +
                                                                    (!string.IsNullOrWhiteSpace(p.doc_part) ? 1 : 0)).FirstOrDefault();

                
                log.Debug($"GetFromEmpresas. Voy a Convertir");
                var paciente = PacienteConverter.Convertir(sghPatient, this.WebfeelDBContext.Connection, this.WebfeelDBContext.Transaction);
                
                log.Debug($"GetFromEmpresas. Voy a PatientService");
                PatientService patientService = new PatientService(WebfeelDBContext);
                int? userIdInt = null;
                // A numeric userID is taken as the EntRoleID itself; any other text is looked up
                // as an external user id, and Single throws on zero or several matches, which the
                // catch turns into ExternalException.
                if (userID != null)
                {
                    //chequeamos si es entero -> es un entrole
                    if (int.TryParse(userID, out int id))
                    {
                        userIdInt = id;
                    }
                    else
                    {
                        //es un externalID, necesitamos buscar el entRoleID
                        Usuario u = new UsuarioIO(WebfeelDBContext.Connection, WebfeelDBContext.Transaction).Get(userID).Single();
                        userIdInt = u.EntRoleID;
                    }
                }
                    
                log.Debug($"GetFromEmpresas. Voy a Crear Paciente");
                // Creation runs before federation and appointment copying, which both receive this
                // same paciente object.
                patientService.Create(paciente, systemID, userIdInt);


                //federo
                log.Debug($"GetFromEmpresas. Voy a Federar Paciente");
                FederacionSGHServices svc = new(WebfeelDBContext.Connection, WebfeelDBContext.Transaction);
                // All found records are passed, not only the chosen one, so the patient is linked
                // to every empresa where the document appeared.
                svc.HaceFederacionAlImportar(paciente, sghPatients);

                //guardado de turnos
                log.Debug($"GetFromEmpresas. Voy a Crear AgendaIO y citasRepo");
                var agendaIO = new AgendaIO(WebfeelDBContext.Connection, WebfeelDBContext.Transaction);
                var citaRepo = new CitasRepository(WebfeelDBContext);

                log.Debug($"GetFromEmpresas. Voy a traer los turnos");
                // Appointments are read from each record's own empresa database, keyed by that
                // record's historia_clinica.
                foreach (var pac in sghPatients)
                {
                    Empresa e = empresas.First(e => e.EntityID == pac.EmpresaID);

                    using IDbConnection con = welreTroExtIOFactory.GetExternalConnection(e);

                    TurnosSGHExternalIO turnosSgh = new TurnosSGHExternalIO(con);

                    foreach (var extTurno in turnosSgh.GetTurnosPaciente(pac.historia_clinica.ToString()))
                    {
                        // The turno is tagged with its empresa before conversion to an internal
                        // cita.
                        var turnoSGH = (extTurno as TurnoSGH);
                        turnoSGH.EmpresaID = e.EntityID;

                        var turno = TurnoConverter.Convertir(turnoSGH, this.WebfeelDBContext.Connection, this.WebfeelDBContext.Transaction, this.WebfeelDBContext);

                        // Only appointments whose agenda resolved at least one agendable, at least
                        // one especialidad and a sede with a positive EntRoleID are copied; the
                        // rest are skipped without error.
                        if (turno.Agenda != null && turno.Agenda.Agendables != null && turno.Agenda.Agendables.Any() &&
                            turno.Agenda.Especialidades != null && turno.Agenda.Especialidades.Any() &&
                            turno.Agenda.Sede.EntRoleID > 0)
                        {

                            //busco la agenda
                            var schemes = agendaIO.GetAgendaEsquemaFiltrado(
                                null,
                                turno.Agenda.Agendables.First().EntRoleID,
                                turno.Agenda.Especialidades.First().EntRoleID,
                                turno.Agenda.Sede.EntRoleID);
                            if (schemes.Any())
                            {
                                // Each bound the appointment date falls inside adds 10. Example: a
                                // scheme open on both sides of the date scores 20, one whose
                                // DateTo is already past scores 10, and ties keep the first scheme
                                // returned.
                                var scheme = schemes.OrderByDescending(a => (a.DateFrom != null && a.DateFrom <= turno.Fecha ? 10 : 0) +
                                                                            (a.DateTo != null && a.DateTo >= turno.Fecha ? 10 : 0)).First();
                                turno.Agenda.ID = scheme.Agenda.ID;
                                // Imported appointments are stored as ordinary single-slot
                                // bookings regardless of their external flags.
                                turno.PrimeraVez = false;
                                turno.Espontanea = false;
                                turno.Sobreturno = false;
                                turno.CantSlots = 1;



                                // Date and time are joined into text and parsed back into one
                                // DateTime, so the slot can be looked up by exact date and time.
                                DateTime fechaHoraCitaExt = DateTime.Parse(turno.Fecha.ToString("yyyy/MM/dd") + " " + turno.Hora.ToString("hh\\:mm"));
                                var turnosCitas = citaRepo.GetCitasFiltered(new CriterioBuscaCitasDTO()
                                {
                                    idAgenda = turno.Agenda.ID,
                                    fechaHora = fechaHoraCitaExt,
                                    TraerDatos = TraerDatos.SoloOcupacion
                                });



                                // Slots holding only citas in state "M" or sobreturnos count as
                                // free. Example: one existing cita with Estado "M" still lets the
                                // insert go ahead, while a regular occupied slot skips it.
                                if (!turnosCitas.Any(t => t.Estado != "M" && t.Sobreturno != true))
                                {

                                    // The newly created internal patient becomes the only patient
                                    // of the copied cita.
                                    turno.Pacientes = new List<Paciente>()
                                        {
                                            paciente
                                        };

                                    citaRepo.Insert(turno);
                                }
                            }


                        }
                    }
                }



                log.Debug($"GetFromEmpresas. Devuelvo paciente");
                return paciente;

            }
            catch (Exception ex)
            {
                // Logged with the full exception before only its message is wrapped for the
                // caller.
                log.Error("External Error: ", ex);
                throw new ExternalException(ex.Message);
            }
        }

        /// <summary>
        /// Returns one "Description: message" entry per empresa that failed; an empty list means
        /// every empresa succeeded.
        /// </summary>
        public override List<string> CreatePatient(Paciente paciente, IEnumerable<Empresa> empresas)
        {
            // Errors are gathered instead of thrown so that one failing empresa does not stop
            // export to the others.
            List<string> errores = new List<string>();

            EntityRelationRepository entityRelationRepository = new EntityRelationRepository(WebfeelDBContext);

            //recorremos las empresas y exportamos el paciente en cada una de ellas
            foreach (Empresa empresa in empresas)
            {
                try
                {
                    using IDbConnection con = welreTroExtIOFactory.GetExternalConnection(empresa);
                    // Only the first document is used; a patient without documents makes First
                    // throw, which is recorded as an error for that empresa.
                    var doc = paciente.Documentos.First();
                    // The search goes through AppConfig's factory; an existing external record is
                    // reused instead of inserted again.
                    var pacSGH = (PacienteSGH)AppConfig.Instance.ExternalIOFactory.GetPacientesExternalIO(con).SearchPacienteByDoc(TipoDocConverter.TipoDocIO.GetSGH(doc.Type).ToString(), doc.Value).FirstOrDefault();
                    if (pacSGH == null)
                    {
                        pacSGH = (PacienteSGH)welreTroExtIOFactory.GetPacientesExternalServices(WebfeelDBContext)
                            .ConvertFromInternal(paciente, empresa.EntityID);

                        // Export is refused when the cobertura or plan has no SGH equivalent; the
                        // message names the patient's first cobertura and plan, which may print
                        // blanks when they are missing.
                        if (pacSGH.cobertura_id == 0 || pacSGH.planes == null)
                        {
                            CoberturaPaciente cobertura = paciente?.Coberturas?.FirstOrDefault();
                            throw new BusinessException($"La cobertura {cobertura?.Financiador?.Description} o el plan " +
                                                        $"{cobertura?.Plan?.Description} no se encuentra federada para " +
                                                        $"{empresa.Description}");
                        }

                        // The insert returns the new record's historia_clinica, which federation
                        // then uses as the external key.
                        pacSGH.historia_clinica = welreTroExtIOFactory.GetPacientesExternalIO(con)
                            .InsertPaciente(pacSGH);
                    }

                    //si no tiene federación la crea
                    if (!entityRelationRepository.GetExternalIDs(empresa.EntityID, new List<int> { (int)Roles.Empresa }, paciente.EntityID,
                        new List<int> { (int)Roles.Paciente, (int)Roles.PacienteTemporario }).Any())
                    {
                        // The empresa id is set on the record so federation knows which empresa
                        // the link belongs to.
                        pacSGH.EmpresaID = empresa.EntityID;
                        FederacionSGHServices svc = new(WebfeelDBContext.Connection, WebfeelDBContext.Transaction);
                        svc.HaceFederacionAlImportar(paciente, new List<PacienteSGH>() { pacSGH });
                    }
                }
                catch (Exception ex)
                {
                    // Logged here, then the loop moves on to the next empresa.
                    log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType)
                        .Error("External Error: ", ex);
                    errores.Add($"{empresa.Description}: {ex.Message}");
                }

            }

            return errores;

        }

        /// <summary>
        /// Requires an existing federation under the Paciente role only; a federated id whose
        /// external record is no longer found is left alone and reports no error.
        /// </summary>
        public override List<string> UpdatePatient(Paciente paciente, IEnumerable<Empresa> empresas,
            bool useCollate = false)
        {
            // Collects one "Description: message" entry per failing empresa, as in CreatePatient.
            List<string> errores = new List<string>();

            EntityRelationRepository entityRelationRepository = new EntityRelationRepository(WebfeelDBContext);

            //recorremos las empresas y exportamos el paciente en cada una de ellas
            foreach (Empresa empresa in empresas)
            {
                try
                {
                    using IDbConnection con = welreTroExtIOFactory.GetExternalConnection(empresa);

                    IEnumerable<EntityRelationExternalID> externalIDs = entityRelationRepository.GetExternalIDs(empresa.EntityID, EntityRelatedID: paciente.EntityID ,RolRelatedIDs: new List<int> { (int)Roles.Paciente });
                    if (!externalIDs.Any())
                    {
                        throw new BusinessException("El paciente no se encuentra federado");
                    }

                    // When several external ids exist, only the first one is used to fetch the
                    // record.
                    var externalID = externalIDs.FirstOrDefault().ExternalID;
                    var pacienteSGH = (PacienteSGH)AppConfig.Instance.ExternalIOFactory.GetPacientesExternalIO(con).Get(externalID);

                    

                    //si lo encuentra lo actualiza
                    if (pacienteSGH != null)
                    {
                        // The fetched record only proves the patient still exists; it is replaced
                        // by a fresh conversion of the internal patient, which UpdatePaciente then
                        // writes.
                        pacienteSGH = (PacienteSGH)welreTroExtIOFactory.GetPacientesExternalServices(WebfeelDBContext).ConvertFromInternal(paciente, empresa.EntityID);
                        if (pacienteSGH.cobertura_id == 0 || pacienteSGH.planes == null)
                        {
                            CoberturaPaciente cobertura = paciente?.Coberturas?.FirstOrDefault();
                            throw new BusinessException($"La cobertura {cobertura?.Financiador} o el plan {cobertura?.Plan?.Description} no se encuentra federada para {empresa.Description}");
                        }

                        welreTroExtIOFactory.GetPacientesExternalIO(con).UpdatePaciente(pacienteSGH);
                    }

                }
                catch (Exception ex)
                {
                    // Logged with the full exception; only the message goes into the returned
                    // list.
                    log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType).Error("External Error: ", ex);
                    errores.Add($"{empresa.Description}: {ex.Message}");
                }

            }

            return errores;
        }
        /// <summary>
        /// Returns at most one record per empresa, the first match, each tagged with its EmpresaID;
        /// empresas whose connection comes back null are skipped.
        /// </summary>
        private List<PacienteSGH> GetFromEmpresas(string tipoDoc, string nroDoc, IEnumerable<Empresa> empresas)
        {
            //estas busquedas no deben estar dentro de la transaccion actual para no bloquear la base de datos
            using var ts = new TransactionScope(TransactionScopeOption.Suppress);

            // Filled in empresa order, which later decides ties in ImportOne's scoring.
            var sghPatients = new List<PacienteSGH>();

            foreach (Empresa empresa in empresas)
            {
                using IDbConnection con = welreTroExtIOFactory.GetExternalConnection(empresa);

                if (con == null)
                    continue;

                PacienteSGHIO pIO = new PacienteSGHIO(con);
                // Only the first match per empresa is kept, even if the document appears more than
                // once there.
                var sghPatient = (pIO.SearchPacienteByDoc(tipoDoc, nroDoc)).FirstOrDefault();
                if (sghPatient != null)
                {
                    sghPatient.EmpresaID = empresa.EntityID;
                    sghPatients.Add(sghPatient);
                }
            }

            return sghPatients;
        }

        /// <summary>
        /// Blank NroAfiliado or a missing CuitSede setting throw before any call. Only
        /// ExternalException is turned into an error Resultado; other exceptions propagate.
        /// </summary>
        public override Resultado DoElegibilidad(int IdCobertura, string NroAfiliado)
        {
            if (string.IsNullOrWhiteSpace(NroAfiliado))
            {
                throw new ArgumentNullException("Nro de afiliado requerido");
            }

            //traemos de la configuracion el código de sede
            string cuitSede = System.Configuration.ConfigurationManager.AppSettings["CuitSede"];
            if (string.IsNullOrWhiteSpace(cuitSede))
            {
                throw new ArgumentNullException("Configuración de cuitSede faltante");
            }

            Resultado r = new Resultado();
            try
            {
                // The ExternalException handler below covers only this call.
                WSResponse ws = PacienteElegibilidadSGHIO.Elegibilidad(IdCobertura, NroAfiliado, cuitSede, null);
                // estado is Correcto whenever the call returns, and success carries whether the
                // affiliate was authorised.
                r.success = ws.IsAuth;
                r.estado = Resultado.Estado.Correcto;
                r.contenido = ws;
            }
            catch (ExternalException ex)
            {
                r.setError("Se produjo un error chequeando elegibilidad");
            }

            return r;
        }

        /// <summary>
        /// Validates the three required texts and CuitSede, optionally replaces the especialidad
        /// with its homologated SGH id, then calls the authorization service.
        /// </summary>
        public override Resultado DoAutorizacion(
            int IdCobertura,
            string NroAfiliado,
            string especialidadExtID,
            string idPrestacion,
            Empresa empresa,
            int cantidad = 1,
            bool IsAuthorizationCheck = false,
            string codigoProvincia = null)
        {
            if (string.IsNullOrWhiteSpace(NroAfiliado))
            {
                throw new ArgumentNullException("Nro de afiliado requerido");
            }
            if (string.IsNullOrWhiteSpace(especialidadExtID))
            {
                throw new ArgumentNullException("Id Especialidad requerido");
            }
            if (string.IsNullOrWhiteSpace(idPrestacion))
            {
                throw new ArgumentNullException("Id prestacion requerido");
            }

            //traemos de la configuracion el código de sede
            string cuitSede = System.Configuration.ConfigurationManager.AppSettings["CuitSede"];
            if (string.IsNullOrWhiteSpace(cuitSede))
            {
                throw new ArgumentNullException("Configuración de cuitSede faltante");
            }
            
            //obtenemos la especialidad SGH a partir de la federacion
            string idEspecialidad = especialidadExtID;
            // Homologation applies only to these two coberturas and only when the empresa has a BD
            // value; int.Parse throws FormatException, which is not caught here, if
            // especialidadExtID is not numeric.
            if ((IdCobertura == 2072176 || IdCobertura == 2072928))
            {
                if (!string.IsNullOrWhiteSpace(empresa.BD))
                {
                    EspecialidadSGHServices services = new EspecialidadSGHServices();
                    idEspecialidad = services.GetEspecialidadHomologada(int.Parse(especialidadExtID), empresa);
                    // A missing homologation is logged and the call still goes ahead with the
                    // blank especialidad.
                    if (string.IsNullOrWhiteSpace(idEspecialidad))
                    {
                        log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType)
                            .Error("ERROR Enviando autorización: Especialidad no homologada en SGH. ID especialidad = " + especialidadExtID + ".");
                    }
                }
            }

            Resultado r = new Resultado();
            try
            {
                WSResponse ws = PacienteElegibilidadSGHIO.Autorizacion(IdCobertura, NroAfiliado, cuitSede, idEspecialidad,
                    idPrestacion, cantidad, empresa, false, codigoProvincia);
                r.success = ws.IsAuth;
                r.estado = Resultado.Estado.Correcto;
                r.contenido = ws;
                // mensaje carries the IdControlFinanciador returned by the service.
                r.mensaje = ws.IdControlFinanciador;

                log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType)
                    .Info($"275 devolviendo el resultado: contenido = {r.contenido}, mensaje = {r.mensaje}");
            }
            catch (ExternalException ex)
            {
                // The service message is included, or a fixed fallback text when it is null.
                r.setError("Se produjo un error chequeando autorizacion (" + (ex.Message ?? "error no especificado") + ")");
            }

            return r;
        }

        /// <summary>
        /// Example: cobertura 2072176 with especialidad 2043187 gives false because the
        /// especialidad is excluded, while the same cobertura with an unlisted especialidad gives
        /// true.
        /// </summary>
        public override bool EsAutocheckeable(int IdCobertura, Cita cita, bool esAutocheckeable = false)
        {
            var isCoberturaCheckInAutomatico = _coberturasCheckinAutomatico.Contains(IdCobertura);
            var isEspecialidadNotCheckInAutomatico = _especialidadesNotCheckInAutomatico.Contains(cita.Especialidad.EntRoleID);
            var isAutorizacionCheck = false;

            if (isCoberturaCheckInAutomatico && !isEspecialidadNotCheckInAutomatico && !isAutorizacionCheck)
            {
                return true;
            }

            return false;
        }

        public override bool PreCheckin(Cita cita, string pacienteExtId)
        {
            // Only the first prestacion is checked and updated; a cita without prestaciones makes
            // First throw.
            var prestacion = cita.Prestaciones.First();
            EmpresaSedeRepository empresaSedeRepository = new EmpresaSedeRepository(WebfeelDBContext, 10);
            Empresa empresa;
            try
            {
                // Any lookup failure, including no empresa for the sede, is reported as a
                // BusinessException.
                empresa = empresaSedeRepository.GetBySede(cita.Agenda.Sede.EntRoleID).Single();
            }
            catch (Exception)
            {
                throw new BusinessException("Se encontró mas de una empresa para la misma sede");
            }
            EntityRelationIO entityRelationIO = new EntityRelationIO(WebfeelDBContext.Connection, WebfeelDBContext.Transaction);

            // Looks up the external id of the prestacion's cobertura for this empresa; without it
            // pre-checkin returns false.
            EntityRelationExternalID extMapDisponibilidad = entityRelationIO.GetExternalIDs(prestacion.Cobertura.EntityID, 30, empresa.EntityID, RelationTypes.SedeObraSocial, "ExternalID", "ExternalIDType")
                .FirstOrDefault();

            

            //hacer relación automática si no lo encuentra. No es obligatorio
            if(pacienteExtId == null)
            {
                // With no external patient id, the patient is first exported to this empresa; any
                // export error returns false, otherwise the freshly federated id is read back.
                var res = CreatePatient(cita.Pacientes.FirstOrDefault(), new List<Empresa>() { empresa });
                if (res.Any())
                    return false;

                pacienteExtId = entityRelationIO.GetExternalIDs(cita.Pacientes.FirstOrDefault().EntRoleID, empresa.EntityID, EntityRelationIO.GetRelationType(Roles.Paciente, Roles.Empresa), "ExternalID", "ExternalIDType", false).FirstOrDefault()?.ExternalID;
            }

            // Both the external patient id and the cobertura mapping are needed; lacking either
            // returns false.
            if (pacienteExtId != null && extMapDisponibilidad != null)
            {
                var paciente = cita.Pacientes.First();
                using IDbConnection con = welreTroExtIOFactory.GetExternalConnection(empresa);
                TurnosSGHIO turnosSgh = new TurnosSGHIO(con);
                //BUSCO EL TURNO EXISTA EN SGH
                if (turnosSgh.Get(cita.ID) == null)
                {
                    // The cita must already exist in SGH under the same ID.
                    return false;
                }
                PacienteSGHIO pis = new(con);

                // Obtenemos el número de afiliado del paciente, necesario para hacer el precheckin
                IEnumerable<PacienteSGH> pac = pis.GetNroAfiliado(int.Parse(pacienteExtId), int.Parse(extMapDisponibilidad.ExternalID));

                // The document check runs only when SGH returned an affiliate row; a mismatch
                // between the first internal document and nro_doc returns false.
                if (pac.Any())
                {
                    //CHEQUEO QUE EL DOCUMENTO DEL PACIENTE EN LA COBERTURA SEA EL MISMO QUE EN SGH

                    if (paciente.Documentos?.FirstOrDefault()?.Value.Trim() != pac.First().nro_doc.ToString())
                    {
                        return false;
                    }


                }
                
                // Separators are stripped. Example: "12-345.678/9" becomes "123456789".
                var nroAfiliado = pac.FirstOrDefault()?.nro_afiliado?.Replace(" ", "")?.Replace("-", "").Replace(".", "").Replace("/", "");

                if (!string.IsNullOrWhiteSpace(nroAfiliado))
                {
                    // Single requires the patient to have exactly one cobertura when the numbers
                    // differ.
                    if (paciente.Coberturas.FirstOrDefault().NroAfiliado != nroAfiliado)
                    {
                        paciente.Coberturas.Single().NroAfiliado = nroAfiliado;
                    }

                    // The SGH number takes priority on the prestacion.
                    prestacion.NroAfiliado = nroAfiliado;
                } else
                {
                    // Without an SGH number, the patient's own normalised number is used, but only
                    // when the prestacion's cobertura is the patient's first financiador.
                    if (prestacion.Cobertura.EntRoleID == paciente.Coberturas?.FirstOrDefault()?.Financiador.EntRoleID)
                    {

                        prestacion.NroAfiliado = paciente.Coberturas?.FirstOrDefault()?.NroAfiliado?.Replace(" ", "")?.Replace("-", "").Replace(".", "").Replace("/", "");
                    }
                }

                

                // Persists the affiliate number set on the cita's prestacion.
                new CitasRepository(WebfeelDBContext).UpdateNroAfiliado(cita);

                // true means the patient, cobertura mapping and external cita all checked out.
                return true;
            }
            else
            {
                return false;
            }



        }

        public override bool ExecuteSP(int numeroAtencion, string pathArchivo, string codigoPersona, int tipoDocumento)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Searches internally and in the sede's external database by document, imports the patient
        /// when only the external record exists, and fills in names and CUIT from the external
        /// record.
        /// </summary>
        public override Paciente GetPacienteByDNI(ExternalParameters parameters)
        {
            // Throws ArgumentException when the parameters are not SGH parameters.
            SGHExternalParameters configuracion = parameters.As<SGHExternalParameters>();
            if (configuracion == null)
            {
                throw new ArgumentException("Invalid parameters for SGH.");
            }

            PatientRepository patientRepository = new PatientRepository(WebfeelDBContext);
            PatientService patientservices = new PatientService(WebfeelDBContext);
            Paciente paciente = patientRepository.Search(configuracion.nroDocumento, configuracion.tipoDocumento).FirstOrDefault();

            string connstr = "";
            string empresaId = "";
            // Each known sede maps to a fixed empresa id and connection name; the comparison
            // ignores case.
            switch (configuracion.Sede.ToLower())
            {
                case "bzt":
                    empresaId = "57879DFE-591D-4D52-8E9C-7D82202FB8FF";
                    connstr = "fenrolor_clinica_bzt";
                    break;
                case "ssi":
                    empresaId = "D47280E2-4C1F-463E-ADC9-87F350910BBF";
                    connstr = "fenrolor_clinica_ssi";
                    break;
                case "csr":
                    empresaId = "6b92fddb-01ba-4950-9cc5-736749e17774";
                    connstr = "fenrolor_clinica_csr";
                    break;
                case "cds":
                    empresaId = "1E2082FA-8EB5-4984-9EB1-6FA318F59667";
                    connstr = "fenrolor_clinica_cds";
                    break;
            }
            

            // The document type is converted to its SGH code for the external search.
            string tipoDoc = TipoDocConverter.TipoDocIO.GetSGH(configuracion.tipoDocumento).ToString();

            ///Obtenemos la empresa y la conexion a Fenrolor
            Empresa empresa = new Empresa();
            // A minimal Empresa with only the connection string and id is built in memory, not
            // loaded from the database.
            empresa.ConnectionString = connstr;
            empresa.EntityID = empresaId;
            using IDbConnection externalConn = welreTroExtIOFactory.GetExternalConnection(empresa);

            PacienteSGH pacienteomi = new PacienteSGH();
            PacienteSGHIO pacientesghIO = new(externalConn);
            pacienteomi = pacientesghIO.SearchPacienteByDoc(tipoDoc,configuracion.nroDocumento).FirstOrDefault();

            //paciente ya está ingresado, eliminamos CUIT
            if (paciente != null)
            {
                // A patient already stored internally goes through ParseXMLDatosPersonales before
                // anything else.
                PatientActServices.ParseXMLDatosPersonales(paciente);
            }


            //si el paciente no existe y está en Fenrolor, hacemos la importación
            if (pacienteomi != null)
            {
                pacienteomi.EmpresaID = empresa.EntityID;
                if (paciente == null)
                {
                    var ident = new GenericIdentifier() { Type = configuracion.tipoDocumento.ToString(), Value = configuracion.nroDocumento };
                    // Imported with this single empresa, no preferred empresa, and null system and
                    // user ids.
                    paciente = this.ImportOne(ident, new List<Empresa>() { empresa }, null, null);
                    paciente.CUIT = pacienteomi.CUIT_CUIL;
                    // ImportOne has already created the patient, so the record is only updated
                    // here.
                    patientservices.UpdatePerson(paciente);
                    PatientActServices.ParseXMLDatosPersonales(paciente);
                }

                if (paciente != null)
                {
                    // Names are copied from the external record only when either internal name is
                    // blank.
                    if (string.IsNullOrWhiteSpace(paciente.Names) || string.IsNullOrWhiteSpace(paciente.SurNames))
                    {
                        paciente.Names = pacienteomi.Names;
                        paciente.SurNames = pacienteomi.SurNames;
                        patientservices.UpdatePerson(paciente);
                    }
                }

                if (paciente != null)
                {
                    // CUIT is set from the external record on the returned object; for a patient
                    // found internally it is not saved here.
                    paciente.CUIT = pacienteomi.CUIT_CUIL;
                }
            }

            return paciente;
        }
    }
}
