/*
 * Manages agenda records on one shared database context, backed by AgendaIO, CitasIO and LogIO,
 * which all use the same connection and transaction. Read methods pass their filters to AgendaIO,
 * and when full data is requested they parse each returned Sede's XML in place. Write methods
 * first open a log entry with Success false, then validate, then write, and finally call logAgenda
 * again with that entry to mark it successful. If validation or the write throws, the second log
 * call is never reached, so the entry is not marked successful.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Models;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.DTOs;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    /// <summary>
    /// Gets _dbContext from ServiceWithDbContext, and the constructor builds every IO object from
    /// it.
    /// </summary>
    public class AgendasRepository: ServiceWithDbContext
    {
        private readonly AgendaIO agendaIO;
        private readonly CitasIO citasIO;
        private protected readonly LogIO LogIO;

        /// <summary>
        /// All three IO objects share the context's connection and transaction, so log writes,
        /// checks and agenda changes run within the same unit of work.
        /// </summary>
        public AgendasRepository(DBContext dBContext): base(dBContext) {
            agendaIO = new AgendaIO(_dbContext.Connection, _dbContext.Transaction);
            citasIO = new CitasIO(_dbContext.Connection, _dbContext.Transaction);
            LogIO = new LogIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public Agenda GetByID(int agendaID)
        {
            // Single throws if no agenda, or more than one agenda, matches the ID.
            return agendaIO.GetAgendaFiltrado(agendaID, null, null, null, null, null, null, null, null, null).Single();
        }

        public IEnumerable<Agenda> GetByIDs(IEnumerable<int> agendaIDs, IEnumerable<string> Empresas = null, bool datosCompletos = false, bool useCollate = false)
        {
            IEnumerable<Agenda> agendas = agendaIO.GetAgendas(agendaIDs, Empresas, datosCompletos, useCollate);

            // The Sede objects are parsed in place, so the caller gets the same Agenda instances
            // with their Sede filled in.
            if (datosCompletos)
            {
                foreach (Agenda agenda in agendas)
                {
                    AppConfig.Mappers.SedeParseXML(agenda.Sede);
                }
            }

            return agendas;
        }

        public IEnumerable<Agenda> Search(IEnumerable<string> empresas = null, bool datosCompletos = false, DateTime? desde = null, DateTime? hasta = null)
        {
            // Works like GetByIDs, but passes null IDs with a company and date filter, and
            // collation is always off.
            IEnumerable<Agenda> agendas = agendaIO.GetAgendas(null, empresas, datosCompletos, false, desde, hasta);

            if (datosCompletos)
            {
                foreach (Agenda agenda in agendas)
                {
                    AppConfig.Mappers.SedeParseXML(agenda.Sede);
                }
            }

            return agendas;
        }

        public IEnumerable<Agenda> GetByAgendable(int agendable, DateTime? desde = null, DateTime? hasta = null, IEnumerable<string> empresas = null, bool datosCompletos = false, bool useCollate = false)
        {
            // The agendable ID goes in the second filter slot and the dates in the Desde/Hasta
            // slots, with every other filter left null.
            IEnumerable<Agenda> agendas = agendaIO.GetAgendaFiltrado(null, agendable, null, null, null, desde, hasta, null, null, empresas, datosCompletos, useCollate);

            if (datosCompletos)
            {
                foreach (Agenda agenda in agendas)
                {
                    AppConfig.Mappers.SedeParseXML(agenda.Sede);
                }
            }

            return agendas;
        }

        public IEnumerable<AgendaEsquema> GetAgendaEsquemaFiltrado(
            int? AgendaId = null,
            int? AgendableId = null,
            int? EspecialidadId = null,
            int? SedeId = null,
            int? DiaSem = null,
            DateTime? Desde = null,
            DateTime? Hasta = null,
            DateTime? HsDesde = null,
            DateTime? HsHasta = null,
            IEnumerable<string> Empresas = null,
            bool datosCompletos = false,
            int? tipoAtencion = null,
            List<int> listaSedes = null,
            bool useCollate = false)
        {
            IEnumerable<AgendaEsquema> agendas = agendaIO.GetAgendaEsquemaFiltrado(
                AgendaId, AgendableId, EspecialidadId,
                SedeId, DiaSem, Desde, Hasta, HsDesde, HsHasta, Empresas, datosCompletos, tipoAtencion, listaSedes, useCollate
                );

            if (datosCompletos)
            {
                foreach (AgendaEsquema agenda in agendas)
                {
                    // Each AgendaEsquema carries its parent Agenda, so the Sede parsed here is the
                    // nested one.
                    AppConfig.Mappers.SedeParseXML(agenda.Agenda.Sede);
                }
            }

            return agendas;
        }

        public Agenda Insert(Agenda agenda, string usuario = null)
        {
            if (agenda == null)
            {
                throw new ArgumentNullException("agenda");
            }

            // The entry is opened before the overlap check, and the second call reuses it, so its
            // IntID and Data keep the values of the agenda as passed in.
            LogItem logItem1 = logAgenda(agenda, "GRABAR", usuario);

            // Single throws unless the agenda has exactly one agendable, and agenda.Sede must be
            // non-null. This finds agendas for the same agendable and sede within the new date
            // range.
            IEnumerable<Agenda> existentes = agendaIO.GetAgendaFiltrado(null, agenda.Agendables.Single().EntRoleID, null, agenda.Sede.EntRoleID, null, agenda.DateFrom, agenda.DateTo, null, null, null, false, false);

            // Two agendas clash when they have the same number of specialties and every specialty
            // ID of the new one appears in the existing one. For example, existing {3,7} and new
            // {7,3} give counts of 2 and 2 with an intersection of 2, so the insert is rejected.
            // Existing {3,7} and new {3} differ in count, so the insert is allowed.
            if (existentes.Any(a => a.Especialidades.Count == agenda.Especialidades.Count
                && a.Especialidades.Select(e => e.EntRoleID).Intersect(agenda.Especialidades.Select(e => e.EntRoleID)).Count() == agenda.Especialidades.Count))
            {
                throw new BusinessException(Textos.AgendaSeSuperponeExistente);
            }

            Agenda added = agendaIO.Insert(agenda);

            logItem1 = logAgenda(added, "GRABAR", usuario, logItem1);

            return added;
        }

        public void Update(Agenda agenda, string usuario = null)
        {
            if (agenda == null)
            {
                throw new ArgumentNullException("agenda");
            }

            LogItem logItem1 = logAgenda(agenda, "MODIFICAR", usuario);

            // Runs the same overlap query as Insert, but drops the agenda being edited so it does
            // not clash with itself.
            List<Agenda> otras = agendaIO.GetAgendaFiltrado(null, agenda.Agendables.Single().EntRoleID, null, agenda.Sede.EntRoleID, null, agenda.DateFrom, agenda.DateTo, null, null, null, false, false)
                .Where(a => a.ID != agenda.ID).ToList();

            if (otras.Any(a => a.Especialidades.Count == agenda.Especialidades.Count
                && a.Especialidades.Select(e => e.EntRoleID).Intersect(agenda.Especialidades.Select(e => e.EntRoleID)).Count() == agenda.Especialidades.Count))
            {
                throw new BusinessException(Textos.AgendaSeSuperponeExistente);
            }

            // With limit 1, this only asks whether at least one appointment exists, and any
            // appointment blocks the update.
            if (citasIO.Get(new CriterioBuscaCitasDTO { idAgenda = agenda.ID, limit = 1 }, false, false).Any())
            {
                throw new BusinessException(Textos.NoSePuedeModificarAgendaContieneCitas);
            }

            agendaIO.Update(agenda);

            logItem1 = logAgenda(agenda, "MODIFICAR", usuario, logItem1);
        }

        public void Close(int id, DateTime fechaBaja, string usuario = null)
        {
            Agenda agenda = agendaIO.GetAgendaFiltrado(id, null, null, null, null, null, null, null, null, null).Single();

            // DateTo is changed before logging, so the log entry records the new end date.
            agenda.DateTo = fechaBaja;

            LogItem logItem1 = logAgenda(agenda, "MODIFICAR", usuario);

            // Closing is refused if any schema ends after the closing date. The log entry has
            // already been opened at this point.
            if (agenda.Esquemas.Where(esq => esq.DateTo > fechaBaja).Any())
            {
                throw new BusinessException(Textos.FechaBajaAnteriorFechaHastaEsquema);
            }

            agendaIO.Update(agenda);

            logItem1 = logAgenda(agenda, "MODIFICAR", usuario, logItem1);
        }

        public void Delete(int id, string usuario = null)
        {
            // The appointment check runs before anything is loaded or logged, so a refused delete
            // leaves no log entry.
            if (citasIO.Get(new CriterioBuscaCitasDTO { idAgenda = id, limit = 1 }, false, false).Any())
            {
                throw new BusinessException(Textos.NoSePuedeBorrarAgendaContieneCitas);
            }

            // The DTO is turned into an Agenda only to fill the log entry, and the delete itself
            // uses the DTO's AgendaId. Deletions are logged with the "MODIFICAR" operation.
            var agendaEsquemaDto = agendaIO.GetAgendaEsquemaDTOFiltrado(id).Single();
            var agenda = agendaEsquemaDto.ToAgenda();

            LogItem logItem1 = logAgenda(agenda, "MODIFICAR", usuario);

            agendaIO.Delete(agendaEsquemaDto.AgendaId);

            logItem1 = logAgenda(agenda, "MODIFICAR", usuario, logItem1);
        }

        /// <summary>
        /// Works in two modes: without logItem it creates and saves a new entry with Success false,
        /// and with logItem it only completes that entry.
        /// </summary>
        public LogItem logAgenda(Agenda agenda, string operacion, string usuario, LogItem logItem = null)
        {
            // In completion mode, agenda and operacion are ignored, and only Success changes
            // before the entry is saved again.
            if (logItem != null)
            {
                logItem.Success = true;
                LogIO.Set(logItem);
                return logItem;
            }

            // Data is a list of comma-separated key=value pairs with up to three specialty IDs and
            // dates in invariant yyyyMMdd form. A missing value leaves an empty field, as in
            // "ESP_ESPECIALIDAD2=,".
            LogItem logItem1 = new LogItem()
            {
                Timestamp = DateTime.Now,
                Usuario = usuario,
                IntID = agenda.ID,
                Tipo = "AGENDA",
                Data = $"EFE_EFECTOR_NUM={agenda.Agendables.FirstOrDefault()?.EntRoleID}," +
                       $"ESP_ESPECIALIDAD={agenda.Especialidades?.ElementAtOrDefault(0)?.EntRoleID}," +
                       $"ESP_ESPECIALIDAD2={agenda.Especialidades?.ElementAtOrDefault(1)?.EntRoleID}," +
                       $"ESP_ESPECIALIDAD3={agenda.Especialidades?.ElementAtOrDefault(2)?.EntRoleID}," +
                       $"FRECUENCIA_N={agenda.Frecuencia}," +
                       $"ID_SEDE_NUM={agenda.Sede?.EntRoleID}," +
                       $"VIGENCIA_DESDE_F=" + agenda.DateFrom?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) +
                       $",VIGENCIA_HASTA_F=" + agenda.DateTo?.ToString("yyyyMMdd", CultureInfo.InvariantCulture)
            };

            logItem1.Operacion = operacion;
            logItem1.Success = false;
            // The ID returned by Set is stored on the entry, so the completion call saves the same
            // entry object.
            logItem1.ID = LogIO.Set(logItem1);

            return logItem1;
        }

        /// <summary>
        /// Runs up to two queries for the agendable: DateFrom goes in the Hasta slot and DateTo in
        /// the Desde slot. The results are joined without removing duplicates, so an agenda that
        /// matches both can appear twice, and the list is empty when both dates are null.
        /// </summary>
        public List<Agenda> GetAgendasOutOfRange(int EntRoleID, DateTime? DateFrom, DateTime? DateTo)
        {
            List<Agenda> agendas = new List<Agenda>(); 
            if (DateFrom.HasValue)
            {
                var agendasFrom = agendaIO.GetAgendaFiltrado(null, EntRoleID, null, null, null, null, DateFrom, null, null);
                agendas = agendas.Concat(agendasFrom).ToList();
            }

            if (DateTo.HasValue)
            {
                var agendasTo = agendaIO.GetAgendaFiltrado(null, EntRoleID, null, null, null, DateTo, null, null, null);
                agendas = agendas.Concat(agendasTo).ToList();
            }

            return agendas;

        }

    }
}
