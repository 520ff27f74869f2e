/*
 * Reads appointment log reports and writes log and reminder rows through one TurnosLogReporteIO.
 * It is built in the constructor from the context's connection and transaction as they are at that
 * moment. Every method is an async pass-through. The report queries take a start and end date,
 * GetTurnosByOrigen adds an optional origen, and the insert methods return the int the IO call
 * yields.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.DTO;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class TurnosLogReportesRepository : ServiceWithDbContext
    {
        readonly TurnosLogReporteIO _turnosLogReporteIO;

        public TurnosLogReportesRepository(DBContext dBContext) : base(dBContext)
        {
            _turnosLogReporteIO = new TurnosLogReporteIO(dBContext.Connection, dBContext.Transaction);
        }

        public async Task<List<TurnosLogReporte>> GetAllTurnosLogReports(DateTime startDate, DateTime endDate)
        {
            return await _turnosLogReporteIO.GetAll(startDate, endDate);
        }

        public async Task<List<TurnosLogReporte>> GetTurnosBot(DateTime startDate, DateTime endDate)
        {
            return await _turnosLogReporteIO.GetTurnosBot(startDate, endDate);
        }

        public async Task<List<TurnosLogReporte>> GetTurnosByOrigen(DateTime startDate, DateTime endDate, string origen = null)
        {
            return await _turnosLogReporteIO.GetTurnosByOrigen(startDate, endDate, origen);
        }

        /// <summary>
        /// reminders is typed as object and handed on unchanged, so its expected shape is set by
        /// TurnosLogReporteIO.
        /// </summary>
        public async Task<int> InsertReminders(object reminders)
        {
            return await _turnosLogReporteIO.InsertReminders(reminders);
        }

        /// <summary>
        /// Only idTurno, usuario, origen and operacion are required. The optional values default to
        /// null and are forwarded in the same order.
        /// </summary>
        public async Task<int> InsertLogTurnos(int idTurno, string usuario, string origen, string operacion,
            int? idSede = null,
            int? idAgenda = null,
            int? idEspecialidad = null,
            string referenceDate = null,
            string estado = null,
            string observacion = null,
            string sistema = null)
        {
            // Unlike the other methods here, this await uses ConfigureAwait(false), so its
            // continuation does not resume on the caller's captured context.
            return await _turnosLogReporteIO.InsertLogTurnos(idTurno, usuario, origen, operacion, idSede, idAgenda, idEspecialidad,
                referenceDate, estado, observacion, sistema).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes operacion through, null by default, alongside the turno id.
        /// </summary>
        public async Task<int> GetIdSedeByIdTurno(int idTurno, string operacion = null)
        {
            return await _turnosLogReporteIO.GetIdSedeByIdTurno(idTurno, operacion);
        }
    }
}
