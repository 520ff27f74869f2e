/*
 * Books, confirms, transfers, cancels and changes the state of citas, and looks up a patient's
 * external ID across empresas. TomarTurno is the main path. It resolves the schema that offers the
 * slot, or builds a one-day schema for a turno acordado, then runs the holiday, recess, coverage,
 * patient, overlap, relation, rule and custom-restriction checks in order. Only then does it open
 * a transaction to write. When an external system replaces local bookings, the local path is
 * skipped and the turno goes to external IO instead. ConfirmarCita can also open a CID case and
 * mirrors the turno externally, while the cancel methods release restriction counters and delete
 * one-slot, one-day schemas. Transferir chains a booking or confirmation with a cancellation in
 * state "T". All repositories share the one DBContext, so they also share its open transaction.
 */
using AutoMapper;
using log4net;
using Zenmevo.ValdeRix.CustomComponents;
using Zenmevo.ValdeRix.CustomComponents.Turnos;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.ExternalIO.Services;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Repositories.Turnos;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.CID;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Relations;
using Zenmevo.Webfeel.Models.Turnos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel;


namespace Zenmevo.ValdeRix.Services.Turnos
{
    public class CitasService : ServiceWithDbContext
	{
		/// <summary>
		/// Built in the constructor over the shared _dbContext, so its reads and writes use the
		/// same connection and any open transaction; getCitasBot rebuilds it if it is null.
		/// </summary>
		WebfeelRepository webfeelRepo;
		EsquemaService esquemaService;
        /// <summary>
        /// Used only by CancelarCita, to record every cancel attempt that gets past the early
        /// returns.
        /// </summary>
        private readonly TurnosLogReportesRepository TurnosLogReportesRepository;

        public CitasService(DBContext dBContext) : base(dBContext)
        {
			webfeelRepo = new WebfeelRepository(_dbContext);
            TurnosLogReportesRepository = new TurnosLogReportesRepository(_dbContext);
        }

		/// <summary>
		/// idCitaTransferida is handed to the rule check so a transfer can be accounted for. A
		/// non-blank codigoExcepcion lets the booking go ahead even when the rules are not
		/// approved. On the external path, result.contenido carries the cita with the external ID.
		/// </summary>
		public Resultado TomarTurno(Cita cita, int? idCitaTransferida = null, bool paraWeb = false, string codigoExcepcion = null)
		{
			Resultado result = new Resultado();
			// Asked once, and the answer picks the branch: the local path below, or the external
			// block further down, which requires this value to be true.
			bool reemplazaTurnosLocales = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext).ReemplazaTurnosLocales(cita);
			if (!AppConfig.Instance.HayExternalIO || !reemplazaTurnosLocales)
			{
				AgendaEsquema esquemaAMutar;
				Agenda agenda = new Agenda();
				Esquema esquema = new Esquema();
				result.setOK();
				if (cita == null)
				{
					throw new ArgumentNullException(nameof(cita));
				}
				SlotsService slotService = new SlotsService(_dbContext, false);
				ReglasCheckCita reglasCheck = new ReglasCheckCita(_dbContext);
				AgendasRepository agendaRepo = new AgendasRepository(_dbContext);

				// Real date, real time and state timestamp are filled only when the caller left
				// them null; Espontanea is true only for a cita dated today.
				cita.Fecha_Real = cita.Fecha_Real ?? DateTime.Today;
				cita.Hora_Real = cita.Hora_Real ?? DateTime.Now.TimeOfDay;
				cita.FechaHora_Estado = cita.FechaHora_Estado ?? DateTime.Now;
				cita.Espontanea = cita.Fecha.Equals(DateTime.Today);

				// Up to 15 minutes in the past is still accepted. With now at 10:00, a 09:50 cita
				// gives -10 and passes, while 09:40 gives -20 and throws.
				TimeSpan timeSpan = cita.FechaHora.Subtract(DateTime.Now);
				if (timeSpan.TotalMinutes < -15)
				{
					throw new BusinessException(Textos.FechaTurnoPasada);
				}
				// A matching schema gives the cita its agenda and schema; a turno acordado is
				// refused here because it must fall outside any existing schema.
				esquemaAMutar = slotService.BuscarEsquema(cita, cita.Sobreturno, false);
				if (esquemaAMutar != null)
				{
					if (cita.TurnoAcordado)
					{
						throw new BusinessException(Textos.ExisteEsquemaOAgendaTurnoAcordado);
					}
					AppConfig.Mappers.SedeParseXML(esquemaAMutar.Agenda.Sede);
					cita.Agenda = esquemaAMutar.Agenda;
					cita.AgendaId = esquemaAMutar.Agenda.ID;
					cita.Esquema = esquemaAMutar;
				} else
				{
					// Without a schema, only a turno acordado continues, on a one-off schema built
					// in memory for its date; anything else throws.
					if (cita.TurnoAcordado)
					{
						agenda = agendaRepo.GetByID(cita.Agenda.ID);
						if (agenda == null)
						{
							throw new BusinessException(Textos.Turnos_NoExisteAgenda);
						}
						// Worked values: a Sunday cita (DayOfWeek 0) gets DiaSemana 1 and a
						// Saturday cita gets 7. A 10:00 cita gets HoraHasta 10:04. DateFrom equals
						// DateTo, so the schema covers one day. It has ID 0 and is stored only at
						// 249, inside the transaction. Its short span is what makes CancelarCita
						// delete it again later.
						esquema = new Esquema
						{
							ID = 0,
							AgendaID = agenda.ID,
							Agenda = agenda,
							DiaSemana = (int)cita.Fecha.DayOfWeek + 1, //Mapear System.DayOfWeek con Texto custom
							DateFrom = cita.Fecha,
							DateTo = cita.Fecha,
							FormaAtencion = 2,
							Frecuencia = 5,
							HoraDesde = cita.Hora,
							HoraHasta = cita.Hora.Add(TimeSpan.FromMinutes(4)),
						};

						esquemaAMutar = new AgendaEsquema(esquema);
						AppConfig.Mappers.SedeParseXML(esquemaAMutar.Agenda.Sede);
						cita.Agenda = agenda;
						cita.AgendaId = agenda.ID;
						cita.Esquema = esquemaAMutar.Esquema;
						cita.FormaAtencionId = esquemaAMutar.FormaAtencion;
					}

					else
					{
						throw new BusinessException(Textos.Turnos_NoExisteAgenda);
					}
				}
				//// En el caso de tipo Patalla si o si tiene que ser virtual
				if (esquemaAMutar.EspacioFisico?.Tipo == "4")
				{
					// For a space of Tipo "4", FormaAtencionId 1 is refused and a null value
					// becomes 2; any other value is kept.
					if (cita.FormaAtencionId == 1)
					{
						throw new BusinessException(Textos.CitasPresencialesNoSePuedenAgendaVirtual);
					}
					cita.FormaAtencionId = cita.FormaAtencionId ?? 2;
				}

				// On a holiday the booking is blocked only if a cita in state "O" already exists
				// for this agenda at exactly this FechaHora.
				if (webfeelRepo.Turnos.Feriados.Get(null, cita.Fecha, cita.Fecha).Any())
				{
					if (webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO()
					{
						idAgenda = cita.AgendaId,
						desde = cita.FechaHora,
						hasta = cita.FechaHora,
						estados = new List<string>() { "O" }
					}).Any())
					{
						throw new BusinessException(Textos.TurnoConFeriado);
					}
				}
				// Recesses are matched by hour and date range, each inclusive, and reduced to
				// their IDEspecialidad.
				IEnumerable<Receso> recesos = webfeelRepo.Turnos.Recesos.GetRecesosByAgenda(cita.AgendaId);
				var afectaReceso = recesos.Where(r =>
					r.HoraDesde <= cita.Hora
					&& r.HoraHasta >= cita.Hora
					&& r.FechaDesde <= cita.Fecha
					&& r.FechaHasta >= cita.Fecha)
					.Select(r => r.IDEspecialidad);
				// A matching recess with a null especialidad blocks everything. Otherwise the
				// booking is blocked only if every especialidad of the agenda is in recess. With
				// especialidades {5, 7} and a recess on 5 only, 7 is still free and the booking
				// passes.
				if (afectaReceso.Contains(null)
					|| !cita.Agenda.Especialidades.Any(e=>!afectaReceso.Contains(e.EntRoleID)))
				{
					throw new BusinessException(Textos.TurnoConReceso);
				}
				// Single throws InvalidOperationException unless there is exactly one prestación,
				// so more than one fails here before the coverage check.
				if (cita.Prestaciones.Single().Cobertura == null || cita.Prestaciones.Single().Plan == null)
				{
					throw new BusinessException(Textos.SeDebeEspecificarCobertura);
				}
				if (cita.Pacientes == null || cita.Pacientes.Count() != 1)
				{
					throw new BusinessException(Textos.PacienteIncorrecto);
				}
				// Overlap window for a normal turno. With FrecuenciaDefinida 15, CantSlots 2 and
				// start 10:00, the search runs to 10:29. Any valid non-sobreturno cita in that
				// range rejects the booking, and a sobreturno skips the check.
				if (!cita.Sobreturno && webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO()
				{
					idAgenda = cita.AgendaId,
					desde = cita.FechaHora,
					hasta = cita.FechaHora.AddMinutes((esquemaAMutar.FrecuenciaDefinida * cita.CantSlots) - 1),
					excluirEstadosCita = Cita.EstadosCitaInvalidas
				}).Any(x => !x.Sobreturno))
				{
					throw new BusinessException(Textos.TurnoYaEstabaAsignado);
				}
				//aca esta el tema de la prestacion relacionada
				if (cita.Prestaciones?.FirstOrDefault()?.Prestacion != null)
				{
					// The prestación is validated against the especialidad-prestación and
					// exclusion relations in force on the cita date. The booking is then rejected
					// when esquemaAMutar has no enabled especialidad.
					Prestacion p = cita.Prestaciones.First().Prestacion;

					IEnumerable<EntityRelationWithRoles> relaciones = new EntityRelationIO(_dbContext.Connection, _dbContext.Transaction)
						.GetServicesRelations(cita.Fecha, cita.Fecha, false);
					IEnumerable<EntityRelationWithRoles> especialidades = relaciones.Where(r => r.RelationType == "especialidad-prestacion");
					IEnumerable<EntityRelationWithRoles> exclusiones = relaciones.Where(r => r.RelationType == "exclusion-agendable-prestacion");

					RelacionEspecialidadPrestacion.ValidarRelaciones(new AgendaEsquema(esquemaAMutar), p.EntityID, especialidades, exclusiones);

					if (!esquemaAMutar.EspecialidadesHabilitadas.Any())
					{
						throw new BusinessException(Textos.Turnos_PrestacionSeleccionadaInvalida);
					}
				}
				// PrimeraVez is true only if the patient has no attended cita with the agenda's
				// first agendable up to now; limit 1 is enough because only existence matters.
				IEnumerable<Cita> citasYaAtendidasMismoCentro =
					webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO()
					{
						idPaciente = cita.Pacientes.Single().EntRoleID,
						idAgendable = esquemaAMutar.Agenda.Agendables.First().EntRoleID,
						hasta = DateTime.Now,
						estados = Cita.EstadosCitasAtendidas,
						limit = 1
					});
				cita.PrimeraVez = !citasYaAtendidasMismoCentro.Any();

				// Rules are searched by the agenda's agendables, the schema's enabled
				// especialidades and the sede, for the cita date only.
				List<Regla> reglas = webfeelRepo.Turnos.Reglas.Search(
					esquemaAMutar.Agenda.Agendables.Select(a => a.EntRoleID).ToList(),
					esquemaAMutar.EspecialidadesHabilitadas.Select(e => e.EntRoleID).ToList(),
					new List<int>() { esquemaAMutar.Agenda.Sede.EntRoleID }, cita.Fecha, cita.Fecha);

				// Must run before ApruebaReglas, which matches on EntityID.
				CompletaEntityIDCoberturas(cita); // Reglas por EntityID, no por EntRoleID

				HashSet<Regla> reglasAfectadas = new HashSet<Regla>();
				// ApruebaReglas fills reglasAfectadas. A failure throws unless an exception code
				// was given, and in either case the affected rules are stored with the cita at
				// 253.
				if (!reglasCheck.ApruebaReglas(reglas, reglasAfectadas, cita, idCitaTransferida, paraWeb)
					&& string.IsNullOrWhiteSpace(codigoExcepcion))
				{
					throw new ReglaBusinessException(reglasAfectadas, Textos.TurnoNoApruebaReglas);
				}

				// Custom restrictions come from the empresa that owns the agenda's sede; Single
				// throws unless exactly one empresa is found.
				Empresa empresaCustomRestriccion = webfeelRepo.EmpresaSedes.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single();
				ICustomReglas customReglas = CustomComponent.GetFactory(empresaCustomRestriccion.EntityID).GetCustomReglas();
				IEnumerable<Regla> reglasCustomRestriccion =
					customReglas.RestriccionTurno(
						cita.Fecha,
						cita.Fecha, 
						empresaCustomRestriccion.EntityID,
						cita.Agenda.Sede?.EntityID,
						cita.Prestaciones.FirstOrDefault()?.Cobertura?.EntRoleID,
						false);
				// Narrows the restrictions to those that apply to this cita's sede, coverage,
				// especialidades and prestaciones; a null list from RestriccionTurno stays null.
				List<Regla> reglasAplicaCustomRestriccion = reglasCustomRestriccion?.Where(r =>
					customReglas.ChequearAplicaRestriccionTurno(
						r,
						cita.Fecha,
						empresaCustomRestriccion.EntityID,
						cita.Agenda.Sede.EntityID,
						cita.Prestaciones.FirstOrDefault().Cobertura.EntRoleID,
						cita.Agenda.Especialidades.Select(e => e.EntRoleID),
						cita.Prestaciones.Select(p => p.Prestacion.EntityID))).ToList();
				if (reglasAplicaCustomRestriccion != null && reglasAplicaCustomRestriccion.Any())
				{
					foreach (var regla in reglasAplicaCustomRestriccion)
					{
						// A restriction flagged "Completa" as true blocks the booking with its own
						// message; the others only get counted at 259.
						if (regla.Reglas.ContainsKey("Completa")
							&& regla.Reglas["Completa"] != null
							&& (regla.Reglas["Completa"] as bool?).GetValueOrDefault() == true)
						{
							throw new BusinessException(regla.Mensaje);
						}
					}
				}

				// Every check above runs outside the transaction. From here to the commit, the
				// turno acordado schema, the cita and the restriction counters are written
				// together, and if any of them throws the commit is not reached.
				_dbContext.BeginTransaction();

				if (cita.TurnoAcordado)
				{
					EsquemaService eService = new EsquemaService(_dbContext);
					// The stored schema replaces the in-memory one on the cita, so the inserted
					// cita refers to it.
					Resultado<Esquema> resEsquema = eService.InsertEsquema(esquema);
					cita.Esquema = resEsquema.contenido;
				}

				webfeelRepo.Turnos.Citas.Insert(cita, reglasAfectadas);

				if (reglasAplicaCustomRestriccion != null && reglasAplicaCustomRestriccion.Any())
				{
					foreach (var regla in reglasAplicaCustomRestriccion)
					{
						// Needs the cita ID that exists only after the insert at 253, so this loop
						// must stay after it.
						customReglas.InsertCitaRestriccion((int)regla.Reglas["IDRegla"], (int)regla.Reglas["IDPeriodo"], cita.ID);
					}
				}
				_dbContext.CommitTransaction();
			}

			// sistema Externo
			if (AppConfig.Instance.HayExternalIO && cita.Estado == null && reemplazaTurnosLocales)
			{
				// Runs only when the external system replaces local bookings and the cita has no
				// state, so the local branch above did not run. The empresa is found through the
				// sede and may be null.
				Empresa empresa = webfeelRepo.EmpresaSedes.GetAll(false).FirstOrDefault(e =>
					e.Sedes.Any(s => s.EntRoleID == cita?.Agenda?.Sede?.EntRoleID));

				try
				{
                    TurnosExternalServices ses = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext);
					ExternalTurno turnoExt = ses.ConvertTurno(cita, empresa?.EntityID);
					AppConfig.Instance.ExternalIOFactory.GetTurnosExternalIO(_dbContext.Connection).AsignarTurno(turnoExt, empresa);
                    if (ses.ReemplazaTurnosLocales(cita))
                    {
                        // The cita handed back carries the external turno's ID in place of a local
                        // one, and no local row is written.
                        cita.ID = turnoExt.ExternalID;
                        result.contenido = cita; // ID the la cita externa
                        result.setOK();
                        return result;
                    }
                } catch (Exception ex)
				{
                    // An external failure does not throw. Nothing was booked, so the caller gets an error.
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en un sistema externo", ex);
                    result.setError("Error en un sistema externo: " + ex.Message);
                }
			}
			return result;
		}

		/// <summary>
		/// Confirms a cita whose stored state is "R". It optionally binds a patient, can open a CID
		/// case, writes the cleared state and mirrors the turno to the external system.
		/// </summary>
		public Resultado ConfirmarCita(Cita cita, string usuarioAlias, string observaciones, int? nuevoPaciente = null)
        {
			Resultado result = new Resultado();
			result.setOK();
            if (cita == null) throw new ArgumentNullException(nameof(cita));

            Cita dbCita = webfeelRepo.Turnos.Citas.Get(cita.ID, TraerDatos.Descripciones);
            // The state is checked on the stored row (dbCita), not on the cita passed in.
            if (dbCita.Estado != "R") throw new BusinessException(Textos.Turnos_CitaNoEstabaReservada);

            // A stored patient with EntRoleID 0 is replaced by the patient nuevoPaciente;
            // otherwise nuevoPaciente must equal the stored patient or the call throws.
            if (nuevoPaciente != null)
            {
                if (dbCita.Pacientes.First().EntRoleID == 0)
                {
                    Paciente nPaciente = webfeelRepo.Patients.Get((int)nuevoPaciente);
                    dbCita.Pacientes = new List<Paciente>() { nPaciente };
                    cita.Pacientes = dbCita.Pacientes;
                }
                else if(dbCita.Pacientes.First().EntRoleID!= (int)nuevoPaciente)
                {
                    throw new BusinessException(Textos.PacienteIncorrecto);
                }
            }
            // The cleared state is what UpdateEstado writes at 380.
            cita.Estado = null;
            if (!string.IsNullOrWhiteSpace(observaciones))
            {
                cita.Observacion = cita.Observacion + Environment.NewLine + observaciones;
            }
            // Fills coverage and plan EntRoleIDs from their EntityIDs before the update and the
            // external conversion read them.
            CompletarEntRoleIDCoberturas(cita);

			#region -CID-
			// A CID case is opened only when UseCID is on and both the sede and the prestación
			// code appear in the configured lists.
			bool useCID = AppConfig.Instance.WebfeelSettings?.UseCID ?? false;
			string cidSedes = AppConfig.Instance.WebfeelSettings?.CIDSedes ?? "";
			string cidPrestaciones = AppConfig.Instance.WebfeelSettings?.CIDPrestaciones ?? "";

			int codigoPrestacion = cita?.Prestaciones?.FirstOrDefault()?.Prestacion?.Code ?? 0;
			int sedeId = cita?.Agenda?.Sede?.EntRoleID ?? 0;

			// "3, 0, 12" parses to [3, 12]. Zeros are dropped, so the default sedeId or prestación
			// code of 0 never matches, and a non-numeric entry makes int.Parse throw.
			int[] sedesSeleccionadas = string.IsNullOrWhiteSpace(cidSedes)
				? Array.Empty<int>()
				: cidSedes
					.Split(',')
					.Select(s => int.Parse(s.Trim()))
					.Where(val => val != 0)
					.ToArray();

			int[] prestacionesSeleccionadas = string.IsNullOrWhiteSpace(cidPrestaciones)
				? Array.Empty<int>()
				: cidPrestaciones
					.Split(',')
					.Select(s => int.Parse(s.Trim()))
					.Where(val => val != 0)
					.ToArray();

			string datosCid = "";

			if (useCID && sedesSeleccionadas.Contains(sedeId) && prestacionesSeleccionadas.Contains(codigoPrestacion))
			{
				// Agendables[0] and a first patient must exist when CID applies.
				CIDSlot cidSlot = new CIDSlot();
				cidSlot.Agendable = cita.Agenda.Agendables[0].EntRoleID;
				cidSlot.Paciente = cita.Pacientes.First().EntRoleID;
				cidSlot.FechaHora = cita.FechaHora;
				cidSlot.PacienteData = cita.Pacientes.First();
				cidSlot.PrestacionData = cita.Prestaciones?.FirstOrDefault();

				try
				{
					// Usa directamente CIDService
					CIDService svc = new CIDService();
					string serviceDescription = cita?.Prestaciones?.FirstOrDefault()?.Prestacion.Description ?? "";

					// Enviar el CIDSlot y la Prestacion seleccionada
					string caseCode = svc.InsertCase(cidSlot, serviceDescription, sedeId);
					// When a case code comes back, the observation is replaced by "description:
					// code", which drops any text appended at 318.
					if (!string.IsNullOrWhiteSpace(caseCode))
					{
						datosCid = serviceDescription + $": {caseCode}";
						cita.Observacion = datosCid;
					}
				}
				catch (Exception ex)
				{
					// A CID failure does not stop the confirmation; the result becomes OK with
					// warnings and the state update still runs.
					LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error envio a CID " + ex.Message);
					result.setOKConAvisos("Error envio a CID");
				}
			}
			#endregion


			// Written whether or not CID succeeded.
			webfeelRepo.Turnos.Citas.UpdateEstado(cita, usuarioAlias);

            Empresa empresa = webfeelRepo.EmpresaSedes.GetAll(false).FirstOrDefault(e =>
                e.Sedes.Any(s => s.EntRoleID == cita.Agenda.Sede.EntRoleID));

            // The local update is already done, so an external failure only adds a warning.
            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {
                    ExternalTurno turnoExt = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext).ConvertTurno(cita, empresa?.EntityID);
                    AppConfig.Instance.ExternalIOFactory.GetTurnosExternalIO(_dbContext.Connection).AsignarTurno(turnoExt, empresa);
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en sistema externo", ex);
                    result.setOKConAvisos("Ocurrio un error al enviar el turno al sistema externo");
                }
            }
            return result;
        }

        /// <summary>
        /// For each empresa that has a connection string, finds the patient in the external
        /// database by their first document. It then reuses or creates the empresa–patient relation
        /// that stores the external ID. The result is the ID from the last empresa that produced
        /// one, or an empty string.
        /// </summary>
        public string validarHistoriaClinica(Paciente paciente, List<Empresa> empresas, DBContext dbContext)
        {
            string externalIDPaciente = string.Empty;

            foreach (var empresa in empresas)
            {
                if (!string.IsNullOrWhiteSpace(empresa.ConnectionString))
                {
                    using IDbConnection connection = AppConfig.Instance.ExternalIOFactory.GetExternalConnection(empresa);
                    //obtengo el doc del paciente, que me tiene que contener pero por si las moscas...
                    GenericIdentifier gIdentificador = paciente.Documentos.First();

                    //voy a buscar el paciente a base de datos del externalio
                    ExternalPatient pacienteExternalIO = AppConfig.Instance
                        .ExternalIOFactory
                        .GetPacientesExternalIO(connection)
                        .SearchPacienteByDoc(AppConfig.Instance.ExternalIOFactory.GetMappingServices().MapToExternal(gIdentificador.Type, MappingServices.TipoEntidad.TipoDoc).ToString(), gIdentificador.Value).FirstOrDefault();

                    //buscando si se creo la relacion entre este paciente y el agendable
                    EntityRelationRepository r = new EntityRelationRepository(dbContext);
                    // Looks for an empresa–patient relation valid today, with the patient in the
                    // Paciente or PacienteTemporario role.
                    EntityRelation entityR = r.Get(empresa.EntityID,
                                                            new int[] { (int)Roles.Empresa }, //PrestadoresEmpresas
                                                            paciente.EntityID,
                                                            new int[] { (int)Roles.Paciente, (int)Roles.PacienteTemporario }, //Paciente
                                                            null,
                                                            null,
                                                            DateTime.Today)
                                                        .FirstOrDefault();

                    // An empresa where neither the relation nor the external patient exists adds
                    // nothing.
                    if (entityR == null && pacienteExternalIO == null) continue;
                    // A new relation always uses the Paciente role and keeps the external ID in
                    // its XMLData; it is written through webfeelRepo, while the lookup above used
                    // the dbContext argument.
                    if (entityR == null)
                    {
                        //se crea la relacion entre el paciente y la empresa que lo encontro
                        EntityRelation entityRelation = new EntityRelation()
                        {
                            EntityID = empresa.EntityID,
                            RolID = (int)Roles.Empresa,
                            EntityRelatedID = paciente.EntityID,
                            RolRelatedID = (int)Roles.Paciente,
                            RelationType = RoleValuesRelationTypes[(Roles.Empresa, Roles.Paciente)],
                            XMLData = $"<EntityRelation><ExternalID>{pacienteExternalIO.ID.ToString()}</ExternalID></EntityRelation>",
                        };
                        webfeelRepo.EntityRelations.Insert(entityRelation);
                        externalIDPaciente = pacienteExternalIO.ID.ToString();
                    }
                    else
                    {
                        // With an existing relation, the ExternalID is read from the stored
                        // relation data instead of from the external lookup.
                        externalIDPaciente = webfeelRepo.EntityRelations.GetExternalIDs(empresa.EntityID, null, paciente.EntityID, null, null, null, null, "ExternalID", "ExternalIDType", false)
                                                .FirstOrDefault().ExternalID;
                    }
                }
            }
            return externalIDPaciente;
        }
        /// <summary>
        /// Cancels one cita. estado defaults to "N", and Transferir passes "T". Returns an error if
        /// the cita is not found, and OK with warnings if it was already in "N".
        /// </summary>
        public Resultado CancelarCita(int IdCita, string usuarioAlias, string motivo, string observaciones, string estado = "N", bool useCollate = false, int? location = null, string origen = null)
        {
            Resultado result = new Resultado();
            Cita cita = null;
            // cita is still null here, so the replacement decision is made without a cita.
            if (!AppConfig.Instance.HayExternalIO || !AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext).ReemplazaTurnosLocales(cita))
            { 
                result.setOK();
                SlotsService slotService = new SlotsService(_dbContext, useCollate);
                EsquemaService esquemaService = new EsquemaService(_dbContext);

                cita = webfeelRepo.Turnos.Citas.GetCitasFiltered(new CriterioBuscaCitasDTO() { idCita = IdCita, TraerDatos = TraerDatos.Descripciones }, false, useCollate).FirstOrDefault();

                // Both early returns skip the external cancel and the log entry.
                if (cita == null)
                {
                    result.setError(Textos.CitaNoEncontrada);
                    return result;
                }
                if (cita.Estado == "N")
                {
                    result.setOKConAvisos(Textos.TurnoYaEstabaCancelado);
                    return result;
                }
                cita.Estado = estado;
                if (!string.IsNullOrWhiteSpace(observaciones))
                {
                    cita.Observacion = cita.Observacion + Environment.NewLine + observaciones;
                }
                if (!string.IsNullOrWhiteSpace(origen))
                {
                    cita.Origen = origen;
                }
                webfeelRepo.Turnos.Citas.UpdateEstado(cita, usuarioAlias, motivo);
                // Releases this cita from the empresa's restriction counters, so it stops counting
                // toward custom limits.
                Empresa empresaCustomRestriccion = webfeelRepo.EmpresaSedes.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single();
                CustomComponent.GetFactory(empresaCustomRestriccion.EntityID).GetCustomReglas().EliminarCitaDeContadorRestricciones(cita.ID);
                //Obtiene el esquema atrves de un turno (tambien puede ser un slot)
                AgendaEsquema esquemaCancelar = slotService.BuscarEsquema(cita);

                // Deletes schemas that span at most one slot on a single day, like the turno
                // acordado schema built in TomarTurno. From 10:00 to 10:04 with FrecuenciaDefinida
                // 15, 4 <= 15 and the dates match, so the schema is deleted.
                if ((((int)(esquemaCancelar.HoraHasta - esquemaCancelar.HoraDesde).TotalMinutes <= esquemaCancelar.FrecuenciaDefinida)) && esquemaCancelar.DateFrom == esquemaCancelar.DateTo)
                {
                    esquemaService.DeleteEsquema(esquemaCancelar.ID, null, cita.Usuario);
                }
            }
            // sistema Externo
            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {
                    // Runs whenever external IO is on, also after a local cancel. When the local
                    // path was skipped, cita is null and the turno is built from IdCita.
                    TurnosExternalServices ses = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext);
                    Empresa emp = webfeelRepo.EmpresaSedes.GetAll(false).FirstOrDefault(e =>
                        e.Sedes.Any(s => s.EntRoleID == cita?.Agenda?.Sede?.EntRoleID));

                    ExternalTurno turnoExt = null;
                    if (cita != null)
                    {
                        turnoExt = ses.ConvertTurno(cita, emp?.EntityID);
                    }
                    else
                    {
                        turnoExt = ses.ConvertTurno(IdCita);
                    }

                    AppConfig.Instance.ExternalIOFactory.GetTurnosExternalIO(_dbContext.Connection).CancelarTurno(turnoExt, emp);
                    // Success sets OK again; a failure gives OK with warnings, with the exception
                    // message appended.
                    result.setOK();
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error al cancelar en un sistema externo", ex);
                    result.setOKConAvisos("Ocurrio un error al cancelar en el sistema externo" + ex.Message);
                }
            }

            // Insertar log de turnos
            try
            {
                // The log uses the cita's ID if loaded, or else IdCita. The async insert is
                // awaited synchronously, and a logging failure is only a warning that never
                // changes the result.
                int? locationTo = cita?.Agenda?.Sede?.EntRoleID;

                TurnosLogReportesRepository.InsertLogTurnos(
                    idTurno: cita?.ID ?? IdCita,
                    usuario: usuarioAlias ?? string.Empty,
                    origen: "PrestadoresAPI",
                    operacion: "CANCELAR TURNO",
                    idSede: locationTo,
                    estado: result.success ? "OK" : "ERROR",
                    observacion: result.success ? "Turno cancelado exitosamente." : "Error al cancelar el turno.",
                    sistema: "CLEVER"
                ).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Warn("No se pudo insertar log de turno", ex);
            }
            return result;
        }

        /// <summary>
        /// Cancels a list in one bulk state update, then releases counters and cleans up one-slot
        /// schemas per cita, as CancelarCita does. It does not check for missing or already
        /// cancelled citas, does not touch the external system, and needs each cita's Agenda.Sede
        /// to be loaded.
        /// </summary>
        public Resultado CancelarMasivo(List<Cita> citas, string usuarioAlias, string motivo, string observaciones, string estado = "N", bool useCollate = false, int? location = null)
        {
            Resultado result = new Resultado();
            result.setOK();
            SlotsService slotService = new SlotsService(_dbContext, useCollate);
            EsquemaService esquemaService = new EsquemaService(_dbContext);

            foreach (var cita in citas)
            {
                cita.Estado = estado;
                if (!string.IsNullOrWhiteSpace(observaciones))
                {
                    cita.Observacion = cita.Observacion + Environment.NewLine + observaciones;
                }
            }
            // All states and observations are set in memory first, so a single bulk call writes
            // them.
            webfeelRepo.Turnos.Citas.UpdateEstadoMasivo(citas, usuarioAlias, motivo);
            foreach (var cita in citas)
            {
                Empresa empresaCustomRestriccion = webfeelRepo.EmpresaSedes.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single();
                CustomComponent.GetFactory(empresaCustomRestriccion.EntityID).GetCustomReglas().EliminarCitaDeContadorRestricciones(cita.ID);
                //Obtiene el esquema atrves de un turno (tambien puede ser un slot)
                AgendaEsquema esquemaCancelar = slotService.BuscarEsquema(cita);

                if ((((int)(esquemaCancelar.HoraHasta - esquemaCancelar.HoraDesde).TotalMinutes <= esquemaCancelar.FrecuenciaDefinida)) && esquemaCancelar.DateFrom == esquemaCancelar.DateTo)
                {
                    esquemaService.DeleteEsquema(esquemaCancelar.ID, null, cita.Usuario);
                }
            }
            return result;
        }

        /// <summary>
        /// The new booking is made first and the old cita is cancelled with state "T" only
        /// afterwards. If the booking throws or fails, the old cita stays as it was. Passing the old ID lets
        /// the rule check account for the transfer.
        /// </summary>
        public Resultado Transferir(int idCitaVieja, Cita cita, string observacion, string usuarioAlias, bool paraWeb = false, string codigoExcepcion = null)
		{
            Resultado result = new Resultado();
            result.setOK();
            if (cita == null)
            {
                throw new ArgumentNullException(nameof(cita));
            }
            CitasRepository citasRepo = new CitasRepository(_dbContext);
			// Loaded before the booking so its ID is at hand for the cancellation at 609.
			Cita citaVieja = citasRepo.Get(idCitaVieja, TraerDatos.Descripciones);

			if (!string.IsNullOrWhiteSpace(observacion))
			{
				cita.Observacion = cita.Observacion + Environment.NewLine + observacion;
			}
			// ID 0 means a new booking through TomarTurno; an existing ID goes through
			// ConfirmarCita, which requires stored state "R".
			if (cita.ID == 0)
			{
				result = TomarTurno(cita, idCitaVieja, paraWeb, codigoExcepcion);
			} else
			{
				result = ConfirmarCita(cita, usuarioAlias, observacion);
			}
			if (!result.success) return result;

			// The cancellation's result is not merged, so the caller gets the booking's result.
			CancelarCita(citaVieja.ID, usuarioAlias, null, null, "T");
			return result;
		}

		/// <summary>
		/// Sets any state except "N" and "T", which only CancelarCita and Transferir produce; a
		/// cita already in "N" cannot be changed.
		/// </summary>
		public void CambiarEstado(int IdCita, string nuevoEstado, string observacion = null, string usr = null)
		{
			if (nuevoEstado == "N" || nuevoEstado == "T")
			{
				throw new ArgumentException(Textos.ParametrosIncorrectos, nameof(nuevoEstado));
			}

			// The literal text "null" clears the state for callers that can only send strings.
			if (nuevoEstado == "null") nuevoEstado = null;

			CitasRepository citasRepo = new CitasRepository(_dbContext);
			Cita cita = citasRepo.Get(IdCita);
			if (cita.Estado == "N") throw new BusinessException(Textos.TurnoEstabaCancelado);
			cita.Estado = nuevoEstado;
			if (!string.IsNullOrWhiteSpace(observacion))
			{
				cita.Observacion = cita.Observacion + Environment.NewLine + observacion;
			}
			citasRepo.UpdateEstado(cita, usr);
		}

		/// <summary>
		/// Fills the missing EntityID of the first prestación's coverage and plan from their
		/// EntRoleID; the Single calls throw when there is more than one prestación.
		/// </summary>
		public void CompletaEntityIDCoberturas(Cita cita)
		{
			if (cita == null)
			{
				throw new ArgumentNullException(nameof(cita));
			}
			if (cita.Prestaciones != null && cita.Prestaciones.Any())
			{
				EntityRoleIO<EntityRole> eroleIO = new EntityRoleIO<EntityRole>(_dbContext.Connection, _dbContext.Transaction);
				CitaPrestacion p = cita.Prestaciones.First();
				// Only when an EntRoleID is set (> 0) and the EntityID is blank; existing
				// EntityIDs are kept.
				if (p.Cobertura != null && p.Cobertura.EntRoleID > 0 && string.IsNullOrWhiteSpace(p.Cobertura.EntityID))
				{
					p.Cobertura.EntityID = eroleIO.GetEntityID(cita.Prestaciones.Single().Cobertura.EntRoleID);
				}
				if (p.Plan != null && p.Plan.EntRoleID > 0 && string.IsNullOrWhiteSpace(p.Plan.EntityID))
				{
					p.Plan.EntityID = eroleIO.GetEntityID(cita.Prestaciones.Single().Plan.EntRoleID);
				}
			}
		}

        /// <summary>
        /// The reverse of CompletaEntityIDCoberturas: fills an EntRoleID of 0 from the EntityID,
        /// resolved in the Cobertura or Plan role.
        /// </summary>
        public void CompletarEntRoleIDCoberturas(Cita cita)
        {
            if (cita == null)
            {
                throw new ArgumentNullException(nameof(cita));
            }
            if (cita.Prestaciones != null && cita.Prestaciones.Any())
            {
                EntityRoleIO<EntityRole> eroleIO = new EntityRoleIO<EntityRole>(_dbContext.Connection, _dbContext.Transaction);
                CitaPrestacion p = cita.Prestaciones.First();
                if (p.Cobertura != null && !string.IsNullOrWhiteSpace(p.Cobertura.EntityID) && p.Cobertura.EntRoleID == 0)
                {
                    p.Cobertura.EntRoleID = eroleIO.GetEntRoleID(Roles.Cobertura, p.Cobertura.EntityID);
                }
                if (p.Plan != null && !string.IsNullOrWhiteSpace(p.Plan.EntityID) && p.Plan.EntRoleID == 0)
                {
                    p.Plan.EntRoleID = eroleIO.GetEntRoleID(Roles.Plan, p.Plan.EntityID);
                }
            }
        }

		/// <summary>
		/// Replaces each cita's patient with the full record, using one repository query for all
		/// distinct patient IDs; citas with no patient are skipped.
		/// </summary>
		public void CompletarPaciente(IEnumerable<Cita> citas, bool castEntroleString = false)
		{
			PatientRepository pRepo = new PatientRepository(_dbContext);

			//Query the patients that are not null
			List<Cita> citasPaciente = citas.Where(c => c.Pacientes?.FirstOrDefault() != null).ToList();

            // Distinct, so a patient shared by several citas is queried once.
            IEnumerable<int> entRoleIDsProcesados = citasPaciente.Select(c => c.Pacientes.First().EntRoleID).Distinct();

            if (entRoleIDsProcesados.Any())
            {
			    IEnumerable<Paciente> pacientes = pRepo.GetConDatosPers(entRoleIDsProcesados, castEntroleString);

			    foreach (var cita in citasPaciente)
			    {
				    // A patient the query did not return leaves the cita unchanged; two records
				    // with the same EntRoleID make SingleOrDefault throw.
				    Paciente p = pacientes.SingleOrDefault(p => p.EntRoleID == cita.Pacientes.First().EntRoleID);
				    if (p != null)
				    {
					    cita.Pacientes = new List<Paciente>() { p };
				    }
			    }
            }
		}

		/// <summary>
		/// Records the remote-consultation disclaimer as a Fact act dated at the cita and linked to
		/// its first patient. It then attaches the act to the cita in one transaction.
		/// </summary>
		public async Task<Act> SetConsultaRemotaDisclaimer(Cita cita, XDocument xmlData = null)
		{
			if (cita == null) throw new ArgumentNullException(nameof(cita));

			Act acto = Act.NewAct(AppConfig.Instance.ActTypeIDDisclaimerVideoConsulta.Value, Act.ActMoodType.Fact);
			acto.ActDateFrom = cita.FechaHora;
			acto.ActDateTo = cita.FechaHora;
			acto.Participation.Add(new Participation()
			{
				EntRoleID = cita.Pacientes.First().EntRoleID,
				ParticipationType = (int)Roles.Paciente
			});
			acto.XMLData = xmlData;

			_dbContext.BeginTransaction();
			WebfeelRepository webfeelRepo = new WebfeelRepository(_dbContext);
			webfeelRepo.Acts.Insert(acto);
			// Uses the ActID assigned by the insert above, so the two calls must stay in this
			// order.
			await webfeelRepo.Turnos.Citas.AddActAsync(cita.ID, acto.ActID).ConfigureAwait(false);

			_dbContext.CommitTransaction();
			return acto;
		}

        /// <summary>
        /// Bot report query over the optional date range.
        /// </summary>
        public IEnumerable<CitaReporte> getCitasBot(DateTime? dateFrom, DateTime? dateTo)
        {
            this.webfeelRepo = this.webfeelRepo ?? new WebfeelRepository(_dbContext);
            return this.webfeelRepo.Turnos.Citas.GetBot(dateFrom, dateTo);
        }
        /// <summary>
        /// Returns the cita's state inside a successful result, or the error "Turno no encontrado".
        /// The state is read from the external system when it replaces local bookings, and from the
        /// local table otherwise.
        /// </summary>
        public Resultado GetCitaEstado(int idCita)
        {
            Resultado result = new Resultado();
            TurnosExternalServices turnosExternalServices = AppConfig.Instance.ExternalIOFactory.GetTurnosExternalServices(_dbContext);

            Cita cita = null;
            // The decision is taken with a null cita, so it cannot depend on the specific turno.
            if (turnosExternalServices.ReemplazaTurnosLocales(null))
            {
                ExternalTurno extTurno = turnosExternalServices.Get(idCita.ToString());
                if (extTurno != null)
                {
                    cita = turnosExternalServices.ConvertTurno(extTurno);
                }
            }
            else
            {
                cita = webfeelRepo.Turnos.Citas.Get(idCita);
            }

            if (cita != null)
            {
                result.setOK(cita.Estado);
            }
            else
            {
                result.setError("Turno no encontrado");
            }
            return result;
        }
		/// <summary>
		/// Carries an empresa together with the external patient found there, its coverage mapping
		/// and the relation that links them.
		/// </summary>
		public class PacienteEmpresaExternaDTO
		{
			public Empresa Empresa { get; set; }
			public ExternalPatient Paciente { get; set; }
			public Cobertura MapeoCobertura { get; set; }
			public EntityRelation Relacion { get; set; }
		}
	}
}
