/*
 * Exposes asynchronous reminder queries by delegating each one to a DWMessageIO created once on
 * the context's connection and transaction. Four methods take a start and end date and return sent
 * counts, action counts, actions or errors for that range; one fetches errors by their numeric
 * IDs. No method checks, changes or converts its arguments, so how the range bounds are treated is
 * decided entirely by DWMessageIO.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class DWMessageRepository : ServiceWithDbContext
    {
        private readonly DWMessageIO _dwMessageIO;

        public DWMessageRepository(Services.DBContext dBContext) : base(dBContext)
        {
            _dwMessageIO = new DWMessageIO(dBContext.Connection, dBContext.Transaction);
        }

        /// <summary>
        /// The dates are passed exactly as given, with no check that startDate comes before
        /// endDate.
        /// </summary>
        public async Task<List<RecordatoriosRecuento>> GetRemindersSentRecounts(DateTime startDate, DateTime endDate)
        {
            return await _dwMessageIO.GetRemindersSentRecounts(startDate, endDate);
        }

        public async Task<List<RecordatoriosAccionesRecuento>> GetRemindersActionsRecounts(DateTime startDate, DateTime endDate)
        {
            return await _dwMessageIO.GetRemindersActionsRecounts(startDate, endDate);
        }

        public async Task<List<RecordatorioAccion>> GetRemindersAction(DateTime startDate, DateTime endDate)
        {
            return await _dwMessageIO.GetRemindersAction(startDate, endDate);
        }

        public async Task<List<RecordatorioError>> GetRemindersErrors(DateTime startDate, DateTime endDate)
        {
            return await _dwMessageIO.GetRemindersErrors(startDate, endDate);
        }

        /// <summary>
        /// Looks up errors by ID instead of by date, returning the same RecordatorioError type as
        /// GetRemindersErrors.
        /// </summary>
        public async Task<List<RecordatorioError>> GetReminderErrorsByIds(List<int> errorIds)
        {
            return await _dwMessageIO.GetReminderErrorsByIds(errorIds);
        }
    }
}
