/*
 * Reads and writes appointments (citas) by wrapping IO classes around the connection and
 * transaction of the inherited database context. Each method builds a new IO object from
 * `_dbContext.Connection` and `_dbContext.Transaction`, so every call joins whatever transaction
 * is open at that moment. `Insert` opens its own transaction and writes, in order, the main
 * appointment, one extra row per additional slot, optional `DWCitasIO` rows and forced-rule
 * relations, then commits. The copay methods store each service's data as XML through `DWCitasIO`
 * and read it back grouped by plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.ValdeRix.CustomComponents;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.ValdeRix.Services.Turnos;
using Newtonsoft.Json;
using Zenmevo.Webfeel;
using Zenmevo.ValdeRix.Resources;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
    public class CitasRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Every method that uses this field assigns a new instance first, so no state carries over
        /// between calls.
        /// </summary>
        private CitasIO citasIO;
        /// <summary>
        /// Created lazily on first use and then reused for the life of the repository.
        /// </summary>
        private WebfeelRepository webfeelRepo;

        public CitasRepository(DBContext dBContext): base (dBContext) {}
        
        /// <summary>
        /// `Single()` throws if the id matches no row or more than one row.
        /// </summary>
        public Cita Get(int IdCita, TraerDatos traerDatos = TraerDatos.Todo, bool useCollate = false)
            => ((citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction)).Get(new CriterioBuscaCitasDTO { idCita = IdCita, TraerDatos = traerDatos }, useCollate: useCollate)).Single();

        /// <summary>
        /// Either bound may be null; only the date range is sent, and CitasIO does all of the
        /// filtering.
        /// </summary>
        public IEnumerable<CitaReporte> GetBot(DateTime? desde, DateTime? hasta)
            => (citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction)).GetBot(new CriterioBuscaCitasDTO
            {
                desde = desde,
                hasta = hasta
            });

        public IEnumerable<Cita> GetCitasFiltered(CriterioBuscaCitasDTO criterio, bool sedesView = false, bool useCollate = false)
        {
            if (criterio == null)
                throw new ArgumentNullException("criterio");

            // With `sedesView`, a non-empty configured list of enabled sedes overwrites
            // `criterio.Sedes` on the caller's own object, and the flag is also passed down to
            // `CitasIO`.
            if (sedesView)
            {
                List<int> sedesHabilitadas = new List<int>();

                if (AppConfig.Instance.WebfeelSettings.SedesHabilitadas != null && AppConfig.Instance.WebfeelSettings.SedesHabilitadas.Any())
                {
                    sedesHabilitadas = AppConfig.Instance.WebfeelSettings.SedesHabilitadas;

                    if (sedesHabilitadas.Any()) criterio.Sedes = sedesHabilitadas;
                }
            }

            // At least one narrowing field must be set; `Sedes` does not count. For example, a
            // criterion with only `idAgenda` set passes, while one holding only an empty
            // `pacientes` list throws.
            if (criterio.idCita == null && criterio.desde == null && criterio.hasta == null
                && criterio.fechaHora == null && criterio.idPaciente == null
                && (criterio.pacientes == null || !criterio.pacientes.Any()) && criterio.idAgenda == null
                && criterio.idAgendable == null && criterio.idCitaExterna == null)
                throw new BusinessException(Textos.SeDebeEspecificarParametroBusqueda);

            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);

            return citasIO.Get(criterio, sedesView, useCollate);
        }

        /// <summary>
        /// Unlike `GetCitasFiltered`, this applies no minimum-parameter check, so a criterion with
        /// only null fields is passed through as is.
        /// </summary>
        public int GetCount(CriterioBuscaCitasDTO criterio)
        {
            if (criterio == null)
                throw new ArgumentNullException("criterio");     

            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);

            return citasIO.GetCount(criterio);
        }

        public async Task<IEnumerable<CitasAgrupadasDTO>> GetGroupedCount(CriterioBuscaCitasDTO criterio, AgruparCitas agruparCitas)
        {
            if (criterio == null)
                throw new ArgumentNullException("criterio");

            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);

            return await citasIO.GetGroupedCount(criterio, agruparCitas).ConfigureAwait(false);
        }

        /// <summary>
        /// The IO returns flat rows, one per group and state. These rows are regrouped here so that
        /// each report line carries its own list of states.
        /// </summary>
        public async Task<IEnumerable<ReporteTurnoDTO>> GetGroupedCountByEstado(CriterioBuscaCitasDTO criterio, AgruparCitas agruparCitas)
        {
            if (criterio == null)
                throw new ArgumentNullException("criterio");
            
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);

            var lista = await citasIO.GetGroupedCountByEstado(criterio, agruparCitas).ConfigureAwait(false);

            // Rows are grouped by the pair (`idDescripcion`, `Descripcion`). For example, rows (1,
            // "Clinica", "null", 5) and (1, "Clinica", "C", 2) become one `ReporteTurnoDTO` with
            // two states. The first of these is labelled "Asignado" because its code is the
            // literal string "null". An int key is turned into its string form, and any other key
            // passes through unchanged.
            var result = lista.GroupBy(
                x =>
                    new
                    {
                        IdDescripcion = x.idDescripcion,
                        Descripcion = x.Descripcion
                    },
                    x => new ReporteEstadoDTO
                    {
                        DescripcionEstado = x.CodigoEstado == "null" ? "Asignado" : x.DescripcionEstado,
                        CodigoEstado = x.CodigoEstado,
                        Cantidad = x.Cantidad
                    },
                (key, g) => new ReporteTurnoDTO
                {
                    IdDescripcion = key.IdDescripcion is int ? key.IdDescripcion.ToString() : key.IdDescripcion,
                    Descripcion = key.Descripcion,
                    Estados = g.ToList()
                });

            // `GroupBy` is deferred, so the grouping runs when the caller enumerates the result.
            return result;
        }

        /// <summary>
        /// `idAgrupador` and `codEstado` pick one cell of the grouped report; all of the arguments
        /// are passed to the IO unchanged.
        /// </summary>
        public async Task<IEnumerable<DetalleReporteDTO>> GetGroupedDetail(CriterioBuscaCitasDTO criterio,
            AgruparCitas agruparCitas, string idAgrupador, string codEstado)
        {
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);

            return await citasIO.GetGroupedDetail(criterio, agruparCitas, idAgrupador, codEstado).ConfigureAwait(false);
        }

        /// <summary>
        /// Looks up acts by the integer appointment id. `GetActsAsyncByIDAtencion` looks them up by
        /// the string attention id through a separate IO class.
        /// </summary>
        public async Task<IEnumerable<Act>> GetActsAsync(int citaID, int? actTypeId = null, bool useCollate = false)
        {
            var io = new CitaActosIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.GetActsAsync(citaID, actTypeId, useCollate).ConfigureAwait(false);
        }

        public async Task<IEnumerable<Act>> GetActsAsyncByIDAtencion(string IDAtencion, int? actTypeId = null)
        {
            var io = new CitaActosIDAtencion(_dbContext.Connection, _dbContext.Transaction);
            return await io.GetActsAsyncByIDAtencion(IDAtencion,actTypeId).ConfigureAwait(false);
        }

        /// <summary>
        /// `relationType` is optional here but required in `AddActByIDAtencionAsync`.
        /// </summary>
        public async Task AddActAsync(int citaID, string actID, string relationType = null)
        {
            var io = new CitaActosIO(_dbContext.Connection, _dbContext.Transaction);
            await io.InsertAsync(citaID, actID, relationType).ConfigureAwait(false); ;
        }

        public async Task AddActByIDAtencionAsync(string IDAtencion, string actID, string relationType)
        {
            var io = new CitaActosIDAtencion(_dbContext.Connection, _dbContext.Transaction);
            await io.InsertAsyncIDAtencion(IDAtencion, actID, relationType).ConfigureAwait(false); ;
        }

        /// <summary>
        /// This method takes (cita, usuarioAlias, motivo), but the IO is called with (cita, motivo,
        /// usuarioAlias), so keep the argument order as it stands.
        /// </summary>
        public void UpdateEstado(Cita cita, string usuarioAlias, string motivo = null)
        {
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);

            citasIO.UpdateEstado(cita, motivo, usuarioAlias);
        }

        /// <summary>
        /// Same argument reordering as in `UpdateEstado`, applied to the whole list in one IO call.
        /// </summary>
        public void UpdateEstadoMasivo(List<Cita> citas, string usuarioAlias, string motivo = null)
        {
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);

            citasIO.UpdateEstadoMasivo(citas, motivo, usuarioAlias);
        }

        public void UpdateNroAfiliado(Cita cita)
        {
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            citasIO.UpdateNroAfiliado(cita);
        }

        /// <summary>
        /// Writes the appointment and all of its slot rows inside one transaction. It returns the
        /// same instance that was passed in.
        /// </summary>
        public Cita Insert(Cita cita, IEnumerable<Regla> reglasForzadas = null)
        {
            if (cita == null)
                throw new ArgumentNullException(nameof(cita));

            // `CantSlots` must be at least 1. A value of 1 writes only the main row, and N writes
            // N-1 extra rows below.
            if (cita.CantSlots < 1) throw new ArgumentException(ErroresInternos.CantSlotsNoPuedeSerMenor1);

            if (!cita.Fecha_Real.HasValue)
                throw new ArgumentException(ErroresInternos.FaltaEspecificarFechaReal);

            if (!cita.FechaHora_Estado.HasValue)
                throw new ArgumentException(ErroresInternos.FaltaEspecificarFechaHoraEstado);

            // `DWCitasIO` rows are written only if the appointment has an external id, a related
            // appointment, at least one service, or a specialty.
            var insertarEnDw = (!string.IsNullOrWhiteSpace(cita.ExternalID) || cita.IDCitaRelated.HasValue
                || cita.Prestaciones?.Any() == true || cita.Especialidad != null);

            // The transaction must begin before the IO objects are created, because each IO object
            // captures `_dbContext.Transaction` when it is constructed.
            _dbContext.BeginTransaction();

            var dwIo = new DWCitasIO(_dbContext.Connection, _dbContext.Transaction);
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            // This runs before the slot loop and the rule relations, both of which read `cita.ID`.
            citasIO.Insert(cita);

            if (insertarEnDw)
                dwIo.Insert(cita);

            // Each extra slot is shifted by the schedule frequency times (i - 1) minutes. For
            // example, with `CantSlots` = 3, a frequency of 15 and a start of 10:00, the extra
            // rows fall at 10:15 and 10:30. When `CantSlots` > 1, `cita.Esquema` must be an
            // `AgendaEsquema`.
            for (int i = 2; i <= cita.CantSlots; i++)
            {
                // Extra rows are marked with state Multiple, are never first visits, and point
                // back to the main appointment through `Interconsulta`.
                Cita nuevaCita = new Cita
                {
                    Agenda = cita.Agenda,
                    AgendaId = cita.AgendaId,
                    Fecha = cita.Fecha,
                    Hora = cita.Hora.Add(new TimeSpan(0, ((AgendaEsquema)cita.Esquema).FrecuenciaDefinida * (i - 1), 0)),
                    Fecha_Real = cita.Fecha_Real,
                    Hora_Real = cita.Hora_Real,
                    Estado = CitaEstados.Multiple,
                    FechaHora_Estado = cita.FechaHora_Estado,
                    Usuario = cita.Usuario,
                    PrimeraVez = false,
                    Interconsulta = cita.ID,
                    Especialidad = cita.Especialidad //18/11/2017 Se guarda la misma especialidad que la primer cita
                };

                citasIO.Insert(nuevaCita);

                // Patients and services are copied onto the extra row only after its main insert,
                // and only for the `DWCitasIO` write.
                if (insertarEnDw)
                {
                    nuevaCita.Pacientes = cita.Pacientes;
                    nuevaCita.Prestaciones = cita.Prestaciones;
                    dwIo.Insert(nuevaCita);
                }
            }
            // Each forced rule is recorded as a relation from the rule id to this appointment id,
            // with fixed relation and target type strings.
            if (reglasForzadas != null)
            {
                var repo = new ReglaRelationIO(_dbContext.Connection, _dbContext.Transaction);
                foreach (var regla in reglasForzadas)
                {
                    var relaRegla = new ReglaRelation
                    {
                        OriginalID = regla.ID,
                        RelationType = "reglaforzada",
                        TargetType = "cita",
                        TargetIntID = cita.ID
                    };
                    repo.Insert(relaRegla);
                }
            }

            // Commits only after every row and relation above has been written.
            _dbContext.CommitTransaction();

            return cita;
        }

        /// <summary>
        /// Only appointments in state "R" can be deleted. Any other state throws a
        /// `BusinessException` before anything is changed.
        /// </summary>
        public void EliminarReserva(int IdCita)
        {
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            var cita = citasIO.Get(new CriterioBuscaCitasDTO() { idCita = IdCita }).Single();

            if (cita.Estado != "R")
                throw new BusinessException(Textos.TurnoNoSePuedeEliminarNoEstaReservado);

            webfeelRepo = webfeelRepo ?? new WebfeelRepository(_dbContext);
            // The custom component is resolved from the appointment's sede before deletion, so
            // anything other than exactly one company-sede match throws with nothing deleted.
            var custom = CustomComponent.GetFactory(webfeelRepo.EmpresaSedes.GetBySede(cita.Agenda.Sede.EntRoleID, false).Single().EntityID).GetCustomReglas();

            citasIO.Delete(IdCita);

            // Restriction counters are cleared only after the delete call has returned.
            custom.EliminarCitaDeContadorRestricciones(cita.ID);
        }

        /// <summary>
        /// A null appointment raises a `BusinessException` here, not an `ArgumentNullException`.
        /// </summary>
        public void UpdateCitaPrestacion(Cita cita, string prestadorEntityID = null)
        {
            if (cita == null)
            {
                throw new BusinessException(Textos.ParametrosIncorrectos);
            }

            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            citasIO.UpdatePrestacion(cita, prestadorEntityID);
        }

        /// <summary>
        /// Appends the new text to the existing observation with a newline and a space between
        /// them. For example, "A" followed by "B" becomes "A\n B". An empty or whitespace-only
        /// observation is replaced instead.
        /// </summary>
        public void ModificaObservacion(int idCita, string observacion)
        {
            Cita cita = Get(idCita);
            if (string.IsNullOrWhiteSpace(cita.Observacion)) {
                cita.Observacion = observacion;
            }
            else {
                cita.Observacion = cita.Observacion + "\n " + observacion;
            }

            if (cita == null)
                throw new BusinessException("La cita a modificar no existe.");

            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            citasIO.Update(cita);
        }

        /// <summary>
        /// Replaces the whole observation, which can also clear it, and writes the full appointment
        /// back.
        /// </summary>
        public void ReemplazaObservacion(int idCita, string observaciones)
        {
            Cita cita = Get(idCita);

            if (cita == null)
                throw new BusinessException("La cita a modificar no existe.");
            cita.Observacion = observaciones;

            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            citasIO.Update(cita);
        }

        public int? GetSedeDelTurnoActual(int PacERID)
        {
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            return citasIO.GetSedeDelTurnoActual(PacERID);
        }

        /// <summary>
        /// Appends one message to the appointment's existing messages and stores the whole list as
        /// JSON, so the stored value is always the complete history. A null `Seguimiento` writes
        /// nothing.
        /// </summary>
        public async Task InsertSeguimiento(int IDCita, MensajeCita Seguimiento)
        {
            Cita PacitaSearch = Get(IDCita);

            if (PacitaSearch == null)
                throw new BusinessException("La cita a modificar no existe.");

            if (Seguimiento != null)
            {
                var message = new List<MensajeCita>();

                if (PacitaSearch.Mensajeria != null && PacitaSearch.Mensajeria.Any())
                    message.AddRange(PacitaSearch.Mensajeria);

                message.Add(Seguimiento);

                var dwIo = new DWCitasIO(_dbContext.Connection, _dbContext.Transaction);
                string MesajesSerialize = JsonConvert.SerializeObject(message);
                await dwIo.UpdateSeguimiento(IDCita,MesajesSerialize).ConfigureAwait(false);
            }
            return;
        }

        #region metodosCopago
        /// <summary>
        /// Rebuilds the appointment's XML as &lt;Cita&gt;, holding an optional
        /// &lt;HistoricoPrestacion&gt; and a new &lt;Prestaciones&gt;, and writes it through
        /// `DWCitasIO`. Any exception is rethrown as a `BusinessException` that keeps only the
        /// message.
        /// </summary>
        public void UpdatePrestacion(PrestacionesCitaDTO UpdateCita)
        {
            webfeelRepo = webfeelRepo ?? new WebfeelRepository(_dbContext);
            XElement XMLPrestaciones;

            try
            {
                var cita = Get(UpdateCita.CitaID);

                var xmlCita = new XElement("Cita");

                // Only the previous <Prestaciones> element is kept as history. Any earlier
                // <HistoricoPrestacion> in the old XML is not copied. If <Prestaciones> is
                // missing, `Add` ignores the null and the history element is left empty.
                if (cita.XMLData != null)
                {
                    var XMLHistorico = new XElement("HistoricoPrestacion");
                    var XMLprestacionesOld = cita.XMLData.Root.Element("Prestaciones");
                    XMLHistorico.Add(XMLprestacionesOld);
                    xmlCita.Add(XMLHistorico);
                }

                XMLPrestaciones = new XElement("Prestaciones");

                UpdateCita.PrestacionesGroup.ForEach(PrestacionGroup =>
                {
                    PrestacionGroup.Prestaciones.ForEach(Prestacion =>
                    {
                        // The code comes from the service catalog, while the description, copay
                        // and quantity come from the caller's DTO.
                        var PrestacionData = webfeelRepo.Prestaciones.GetPrestacion(Prestacion.EntityID);
                        var AuthorizationData = new XElement("Autorizacion");

                        // A missing quantity is stored as 1.
                        AuthorizationData.Add(new XElement("Quantity", !Prestacion.Quantity.HasValue ? 1 : Prestacion.Quantity));

                        var PrestacionXML = new XElement("Prestacion");

                        PrestacionXML.Add(
                            new XElement("Code", PrestacionData.Code),
                            new XElement("Description", Prestacion.Description),
                            new XElement("EntityID",Prestacion.EntityID),
                            new XElement("Copago", Prestacion.PrecioCopago),
                            new XElement("CoberturaID", PrestacionGroup.CoberturaID),
                            new XElement("PlanID", PrestacionGroup.PlanID),
                            AuthorizationData
                        );

                        XMLPrestaciones.Add(PrestacionXML);
                    });
                });

                xmlCita.Add(XMLPrestaciones);

                var document = new XDocument(xmlCita);

                var dwIo = new DWCitasIO(_dbContext.Connection, _dbContext.Transaction);
                // The whole document is replaced, so `GetPrestacionesByCitaId` reads back exactly
                // this structure.
                dwIo.Update(UpdateCita.CitaID, null, null, xmlData: document);
            }
            catch (Exception exc)
            {
                // The original exception type and stack trace are not kept.
                throw new BusinessException(exc.Message);
            }

        }

        /// <summary>
        /// Reads the copay breakdown for an appointment through a `DWCitasIO` built with the
        /// connection alone, not the context transaction. It prefers the stored XML and falls back
        /// to table columns when no XML exists.
        /// </summary>
        public PrestacionesCitaDTO GetPrestacionesByCitaId(int idCita)
        {
            webfeelRepo = webfeelRepo ?? new WebfeelRepository(_dbContext);

            try
            {
                var dwIo = new DWCitasIO(_dbContext.Connection);
                var copagoService = new CopagoService(_dbContext);

                var cita = dwIo.Get(idCita).GetAwaiter().GetResult();

                if (cita == null)
                {
                    throw new BusinessException("La cita no existe.");
                }

                var PrestacionesDTO = new PrestacionesCitaDTO
                {
                    CitaID = idCita,
                    PrestacionesGroup = new List<PrestacionesGroup>(),
                };

                if (cita.XMLData != null)
                {
                    // Only the current Cita/Prestaciones/Prestacion elements are read; the history
                    // block written by `UpdatePrestacion` is ignored.
                    var prestaciones = XDocument.Parse(cita.XMLData).XPathSelectElements("Cita/Prestaciones/Prestacion");
                    prestaciones.ToList().ForEach(Prestacion =>
                    {
                        // Services are grouped by `PlanID` only. The group's coverage comes from
                        // the first element seen for that plan.
                        var PrestacionGroup = PrestacionesDTO.PrestacionesGroup.Where(PrestGroup => PrestGroup.PlanID == int.Parse(Prestacion.XPathSelectElement("PlanID").Value)).FirstOrDefault();

                        if (PrestacionGroup == null)
                        {
                            var Cobertura = webfeelRepo.EntityRoles.Get<Cobertura>(int.Parse(Prestacion.XPathSelectElement("CoberturaID").Value));
                            var Plan = webfeelRepo.EntityRoles.Get<Plan>(int.Parse(Prestacion.XPathSelectElement("PlanID").Value));

                            PrestacionGroup = new PrestacionesGroup()
                            {
                                CoberturaDescription = Cobertura.Description,
                                PlanDescription = Plan.Description,
                                CoberturaID = Cobertura.EntRoleID,
                                PlanID = Plan.EntRoleID,
                                Prestaciones = new List<PrestacionDTO>(),
                            };

                            PrestacionesDTO.PrestacionesGroup.Add(PrestacionGroup);
                        }

                        // The copay is parsed with the invariant culture, which matches how
                        // `XElement` writes decimals. For example, 1500.5 round-trips as "1500.5"
                        // on any machine locale.
                        PrestacionGroup.Prestaciones.Add(
                            new PrestacionDTO
                            {
                                Quantity = int.Parse(Prestacion.XPathSelectElement("Autorizacion").XPathSelectElement("Quantity").Value),
                                EntityID = Prestacion.XPathSelectElement("EntityID").Value,
                                PrecioCopago = decimal.Parse(Prestacion.XPathSelectElement("Copago").Value, CultureInfo.InvariantCulture),
                                Description = Prestacion.XPathSelectElement("Description").Value
                            });
                    });
                }
                else //usa datos de tabla
                {
                    // The fallback yields exactly one group with one service. Its copay comes from
                    // `CopagoService` for the plan, and its `Quantity` is left unset.
                    var Cobertura = webfeelRepo.Coberturas.GetByEntityID(cita.IDClient).FirstOrDefault();
                    var Plan = webfeelRepo.Planes.GetByEntityID(cita.IDPlan).FirstOrDefault();
                    var Prestacion = webfeelRepo.Prestaciones.Get(cita.ServiceID).GetAwaiter().GetResult();

                    PrestacionesDTO.PrestacionesGroup.Add(new PrestacionesGroup
                    {
                        CoberturaDescription = Cobertura.Description,
                        PlanDescription = Plan.Description,
                        CoberturaID = Cobertura.EntRoleID,
                        PlanID = Plan.EntRoleID,
                        Prestaciones = new List<PrestacionDTO>(),
                    });

                    PrestacionesDTO.PrestacionesGroup.First().Prestaciones.Add(
                        new PrestacionDTO
                        {
                            EntityID = Prestacion.EntityID,
                            PrecioCopago = copagoService.GetCostoByPlan(Plan.EntRoleID.ToString(), Prestacion.EntityID),
                            Description = Prestacion.Description
                        });
                }

                return PrestacionesDTO;
            }
            catch (Exception exc)
            {
                // Errors, including the "does not exist" case above, are rethrown as a
                // `BusinessException` that keeps only the message.
                throw new BusinessException(exc.Message);
            }
        }

        #endregion
    }
}
