/*
 * Reads, creates, changes and removes recesos through RecesoIO, using the connection and
 * transaction of the shared DBContext. Each write runs in the same order. First a log item is
 * written with Success false, then the database change is made. When AppConfig reports an external
 * system, a converted schema is then sent to it for each affected agenda. Finally the same log
 * item is marked successful. External failures are logged and turned into warnings on the result
 * rather than thrown. Agenda lookups expand an agenda into its professionals, specialties and site
 * before searching.
 */
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.ValdeRix.ExternalIO.Models;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Models;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
    public class RecesosRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Both IO objects are built once in the constructor on the context's connection and
        /// transaction, so searches, writes and log entries here all use that same pair.
        /// </summary>
        private protected readonly RecesoIO recesosIO;
        private protected readonly LogIO LogIO;
        public RecesosRepository(DBContext dBContext) : base(dBContext)
        {
            this.recesosIO = new RecesoIO(this._dbContext.Connection, this._dbContext.Transaction);
            this.LogIO = new LogIO(this._dbContext.Connection, this._dbContext.Transaction);
        }

        /// <summary>
        /// Hands every filter straight to RecesoIO, nulls included; how a null filter is read is
        /// decided there.
        /// </summary>
        public IEnumerable<Receso> Search(int? agendable = null, int? especialidad = null, int? sede = null,
            DateTime? desde = null, DateTime? hasta = null, IEnumerable<string> Empresas = null, bool useCollate = false)
        {
            return this.recesosIO.Search(agendable, especialidad, sede, desde, hasta, Empresas, useCollate);
        }
        /// <summary>
        /// List-based overload; unlike the single-value one it takes no useCollate and forwards
        /// none.
        /// </summary>
        public IEnumerable<Receso> Search(IEnumerable<int> agendables = null, IEnumerable<int> especialidades = null,
            IEnumerable<int> sedes = null, DateTime? desde = null, DateTime? hasta = null, IEnumerable<string> Empresas = null)
        {
            return this.recesosIO.Search(agendables, especialidades, sedes, desde, hasta, Empresas);
        }

        /// <summary>
        /// Loads the agenda and searches by all its agendables, all its specialties and its one
        /// site, with no company filter. Rows sharing date range, hour range, professional and site
        /// are then merged, so one receso applied to several specialties comes back as a single
        /// item.
        /// </summary>
        public IEnumerable<Receso> GetRecesosByAgenda(int agendaID, DateTime? desde = null, DateTime? hasta = null)
        {
            var agendasRepositorio = new AgendasRepository(this._dbContext);
            var agenda = agendasRepositorio.GetByID(agendaID);

            IEnumerable<Receso> recesos = this.recesosIO.Search(
                agenda.Agendables.Select(a => a.EntRoleID),
                agenda.Especialidades.Select(e => e.EntRoleID),
                new List<int>() { agenda.Sede.EntRoleID },
                desde,
                hasta,
                null,
                useCollate: false
            );
            // Example: three rows with equal times for specialties 10, 20 and 30 become one Receso
            // with IDEspecialidad 10, IDEspecialidad2 20 and IDEspecialidad3 30; a fourth row in
            // the group adds nothing. IDReceso, Motivo and Observacion come from the first row of
            // the group, in the order RecesoIO returned them.
            return recesos.GroupBy(r => new { r.FechaDesde, r.FechaHasta, r.HoraDesde, r.HoraHasta, r.IDProfesional, r.IDSede })
            .Select(r => new Receso()
            {
                FechaDesde = r.First().FechaDesde,
                FechaHasta = r.First().FechaHasta,
                HoraDesde = r.First().HoraDesde,
                HoraHasta = r.First().HoraHasta,
                IDEspecialidad = r.First().IDEspecialidad,
                IDEspecialidad2 = r.Skip(1).Any() ? r.Skip(1).First().IDEspecialidad : null,
                IDEspecialidad3 = r.Skip(2).Any() ? r.Skip(2).First().IDEspecialidad : null,
                IDProfesional = r.First().IDProfesional,
                IDReceso = r.First().IDReceso,
                IDSede = r.First().IDSede,
                Motivo = r.First().Motivo,
                Observacion = r.First().Observacion
            });
        }

        /// <summary>
        /// Same lookup for many agendas, but the rows are returned as found, without the grouping
        /// done for a single agenda. useCollate affects only the loading of the agendas; the receso
        /// search always passes false.
        /// </summary>
        public IEnumerable<Receso> GetRecesosByAgendas(IEnumerable<int> agendaIDs, DateTime? desde = null, DateTime? hasta = null, bool useCollate = false)
        {
            var agendasRepositorio = new AgendasRepository(this._dbContext);
            var agendas = agendasRepositorio.GetByIDs(agendaIDs, useCollate: useCollate);

            // IDs from every agenda are flattened into one list each, without removing duplicates.
            // ToList keeps the agendas from being enumerated again when RecesoIO reads the lists.
            IEnumerable<int> profesionalesIDs = agendas.SelectMany(a => a.Agendables.Select(ag => ag.EntRoleID)).ToList();
            IEnumerable<int> especialidadesIDs = agendas.SelectMany(a => a.Especialidades.Select(e => e.EntRoleID)).ToList();
            IEnumerable<int> sedesIDs = agendas.Select(a => a.Sede.EntRoleID).ToList();

            IEnumerable<Receso> recesos = this.recesosIO.Search(
                    profesionalesIDs,
                    especialidadesIDs,
                    sedesIDs,
                    desde,
                    hasta,
                    null,
                    useCollate: false);

            return recesos;
        }

        /// <summary>
        /// Finds the citas that the receso would touch in the agenda, or in every agenda when
        /// aplicaTodas is set.
        /// </summary>
        public Resultado<IEnumerable<Cita>> GetCitasByAgendas(int agendaID, Receso receso, bool aplicaTodas = false)
        {
            Resultado<IEnumerable<Cita>> resultado = new Resultado<IEnumerable<Cita>>();
            List<Cita> citas = new List<Cita>();

            citas = this.recesosIO.GetCitasByAgendas(agendaID, receso, aplicaTodas).ToList();
            if (citas.Count() == 0 || citas == null)
            {
                resultado.success = false;
                resultado.cantidad = 0;
            }
            else
            {
                // cantidad counts only citas whose Estado is not "M", while the content holds them
                // all; 5 citas with 2 in state "M" give cantidad 3 and 5 items.
                resultado.cantidad = citas.Count() - citas.Where(c => c.Estado == "M").Count();
                resultado.setOK(citas);
            }

            return resultado;
        }

        /// <summary>
        /// The first logReceso call happens before the insert, so its IntID is whatever IDReceso
        /// the caller's object carries at that point.
        /// </summary>
        public Resultado<IEnumerable<Receso>> InsertReceso(int agenda, Receso receso, bool aplicaTodas, List<string> empresas = null, string usuario = null)
        {
            Resultado<IEnumerable<Receso>> resultado = new Resultado<IEnumerable<Receso>>();
            var logItem = this.logReceso(receso, "GRABAR", usuario);

            resultado.contenido = this.recesosIO.Insert(receso, aplicaTodas, empresas);

            var webfeelRepository = new WebfeelRepository(this._dbContext);
            // Company-to-site configuration is loaded once and reused for every agenda in the loop
            // below.
            var empresasValuesCfg = webfeelRepository.EmpresaSedes.GetAll();

            var agendas = new List<Agenda>();

            // With aplicaTodas the schema goes to every agenda of the professional, filtered by
            // IDProfesional alone; otherwise only to the agenda passed in.
            if (aplicaTodas)
            {
                var AgendaIO = new AgendaIO(this._dbContext.Connection, this._dbContext.Transaction);

                agendas = AgendaIO.GetAgendaFiltrado(null, receso.IDProfesional, null, null, null, null, null, null, null, null).ToList();
            }
            else
            {
                agendas.Add(webfeelRepository.Agendas.GetByID(agenda));
            }

            List<string> Avisos = new List<string>();

            foreach (var ag in agendas)
            {
                // The company is the first one whose sites include the agenda's site, and null
                // when none does.
                var empresa = empresasValuesCfg.FirstOrDefault(e => e.Sedes.Any(s => s.EntRoleID == ag.Sede.EntRoleID));

                if (AppConfig.Instance.HayExternalIO)
                {
                    try
                    {

                        // The first argument is ag.ID, so every pass of the loop converts its own
                        // agenda together with that agenda's company.
                        IExternalReceso esquemaAInsertar = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalServices(this._dbContext).ConvertirReceso(
                            ag.ID, receso.FechaDesde, receso.FechaHasta, receso.Motivo.Id, usuario, empresa.EntityID);

                        var AgendaIO = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalIO(this._dbContext.Connection);

                        AgendaIO.RecesoInsert(esquemaAInsertar, empresa);
                    }
                    catch (Exception e)
                    {
                        // A failure on one agenda adds one warning and the loop carries on with
                        // the next, so the insert still returns its content with one warning per
                        // failed agenda.
                        log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en sistema externo", e);
                        Avisos.Add("Ocurrio un error al enviar el esquema a sistema externo");
                    }
                }
            }

            if (Avisos.Any())
            {
                resultado.setOKConListaDeAvisos(Avisos);
            }

            // Passing the earlier item marks it successful; this is reached only when nothing
            // above threw.
            logItem = this.logReceso(receso, "GRABAR", usuario, logItem);

            return resultado;
        }

        /// <summary>
        /// Updates locally first, then sends the change to the external system for the first agenda
        /// found for the professional and site.
        /// </summary>
        public Resultado UpdateReceso(Receso receso, string usuario = null)
        {
            Resultado resultado = new Resultado();
            var logItem = this.logReceso(receso, "MODIFICAR", usuario);

            // The stored receso is read before the update so its old dates can identify the record
            // in the external system, while the new dates are passed separately to RecesoUpdate.
            var recesoAUpdate = this.recesosIO.GetByID(receso.IDReceso);

            // With more than one specialty, every row matching professional, specialties, site and
            // date range gets only the new Motivo; other changed fields are not applied on this
            // path.
            if (receso.IdEspecialidades.Count > 1)
            {
                foreach (var r in this.recesosIO.Search(new List<int>() { receso.IDProfesional }, receso.IdEspecialidades, receso.IDSede != null ? new List<int>() { (int)receso.IDSede } : null, receso.FechaDesde, receso.FechaHasta))
                {
                    r.Motivo = receso.Motivo;
                    this.recesosIO.Update(r);
                }
            }
            else
            {
                this.recesosIO.Update(receso);
            }
            var webfeelRepository = new WebfeelRepository(this._dbContext);
            var empresasValuesCfg = webfeelRepository.EmpresaSedes.GetAll();

            var AgendaIO = new AgendaIO(this._dbContext.Connection, this._dbContext.Transaction);

            // Only the first agenda matching professional and site is used, even if there are
            // more.
            var agenda = AgendaIO.GetAgendaFiltrado(null, receso.IDProfesional, null, receso.IDSede).FirstOrDefault();

            var empresa = empresasValuesCfg.FirstOrDefault(e => e.Sedes.Any(s => s.EntRoleID == agenda.Sede.EntRoleID));
            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {
                    List<string> Avisos = new List<string>();
                    IExternalReceso esquemaAInsertar = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalServices(this._dbContext).ConvertirReceso(
                        agenda.ID, recesoAUpdate.FechaDesde, recesoAUpdate.FechaHasta, receso.Motivo.Id, usuario, empresa.EntityID);

                    ExternalIO.AgendaExternalIO AgendaIO2 = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalIO(this._dbContext.Connection);

                    // An open-ended FechaHasta is sent as DateTime.MaxValue.
                    AgendaIO2.RecesoUpdate(esquemaAInsertar, receso.FechaDesde, receso.FechaHasta ?? DateTime.MaxValue, empresa);

                    if (Avisos.Any())
                    {
                        resultado.setOKConListaDeAvisos(Avisos);
                    }
                }
                catch (Exception e)
                {
                    // The error is logged and becomes a single warning on an otherwise OK result.
                    log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en SGH", e);
                    resultado.setOKConAvisos("Ocurrio un error al enviar el esquema a SGH");
                }
            }

            logItem = this.logReceso(receso, "MODIFICAR", usuario, logItem);

            return resultado;
        }

        /// <summary>
        /// Removes the receso locally, then notifies the external system for the first agenda of
        /// its professional and site.
        /// </summary>
        public Resultado DeleteReceso(int recesoID, string usuario = null)
        {
            Resultado resultado = new Resultado();

            // Loaded first so the log entry and the external schema describe the stored row rather
            // than caller input.
            var receso = this.recesosIO.GetByID(recesoID);

            var logItem = this.logReceso(receso, "ELIMINAR", usuario);

            // Several specialties means deleting every row matching professional, specialties,
            // site and date range, not just the one ID given.
            if (receso.IdEspecialidades.Count > 1)
            {
                foreach (var r in this.recesosIO.Search(new List<int>() { receso.IDProfesional }, receso.IdEspecialidades, receso.IDSede != null ? new List<int>() { (int)receso.IDSede } : null, receso.FechaDesde, receso.FechaHasta))
                {
                    this.recesosIO.Delete(r.IDReceso);
                }
            }
            else
            {
                this.recesosIO.Delete(receso.IDReceso);
            }

            var webfeelRepository = new WebfeelRepository(this._dbContext);
            var empresasValuesCfg = webfeelRepository.EmpresaSedes.GetAll();

            var AgendaIO = new AgendaIO(this._dbContext.Connection, this._dbContext.Transaction);

            var agenda = AgendaIO.GetAgendaFiltrado(null, receso.IDProfesional, null, receso.IDSede).FirstOrDefault();

            var empresa = empresasValuesCfg.FirstOrDefault(e => e.Sedes.Any(s => s.EntRoleID == agenda.Sede.EntRoleID));
            if (AppConfig.Instance.HayExternalIO)
            {
                try
                {
                    List<string> Avisos = new List<string>();
                    IExternalReceso esquemaAInsertar = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalServices(this._dbContext).ConvertirReceso(
                        agenda.ID, receso.FechaDesde, receso.FechaHasta, receso.Motivo.Id, usuario, empresa.EntityID);

                    ExternalIO.AgendaExternalIO AgendaIO2 = AppConfig.Instance.ExternalIOFactory.GetAgendaExternalIO(this._dbContext.Connection);

                    // The schema is built from the receso read before deletion.
                    AgendaIO2.RecesoDelete(esquemaAInsertar, empresa);

                    if (Avisos.Any())
                    {
                        resultado.setOKConListaDeAvisos(Avisos);
                    }
                }
                catch (Exception e)
                {
                    log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error en SGH", e);
                    resultado.setOKConAvisos("Ocurrio un error al enviar el esquema a SGH");
                }
            }

            logItem = this.logReceso(receso, "ELIMINAR", usuario, logItem);

            return resultado;
        }

        /// <summary>
        /// Log entries are written in two steps. Without logItem, a new entry is written with
        /// Success false and the ID returned by Set is stored on it. Passing that entry back sets
        /// Success to true and writes it again. An entry left at false therefore marks an operation
        /// that never reached its second call.
        /// </summary>
        public LogItem logReceso(Receso receso, string operacion, string usuario, LogItem logItem = null)
        {
            if (logItem != null)
            {
                logItem.Success = true;
                this.LogIO.Set(logItem);
                return logItem;
            }

            // Motivo must be set, since its Descripcion is read. A null IDSede concatenates as
            // empty text, so IDProfesional 12 with no site yields "EFE_EFECTOR_NUM=12,SEDE=,...".
            // Dates are formatted with the current culture.
            LogItem _logItem = new LogItem()
            {
                Timestamp = DateTime.Now,
                Usuario = usuario,
                IntID = receso.IDReceso,
                Tipo = "RECESO",
                Data = "EFE_EFECTOR_NUM=" + receso.IDProfesional + ",SEDE=" + receso.IDSede +
                ",ESP_ESPECIALIDAD=" + receso.IDEspecialidad + ",FECHA_DESDE=" + receso.FechaDesde +
                ",FECHA_HASTA=" + receso.FechaHasta + ",HORA_DESDE=" + receso.HoraDesde + ",HORA_HASTA=" + receso.HoraHasta +
                ",MOTIVO=" + receso.Motivo.Descripcion + ",USUARIO=" + usuario,
                Operacion = operacion,
                Success = false
            };
            _logItem.ID = this.LogIO.Set(_logItem);
            return _logItem;
        }
    }
}
