/*
 * Thin asynchronous service over TurnosLogReportesRepository for reports on the turnos log and for
 * inserting reminders. Each method builds a new repository on the DBContext passed to the
 * constructor, held by the base class in _dbContext, and awaits the matching repository call,
 * passing arguments and results through unchanged. The class is declared in the global namespace.
 */
using System;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Resources;
using Zenmevo.ValdeRix.Services;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models;

public class TurnosLogReportesServices : ServiceWithDbContext
{
    /// <summary>
    /// All four methods read the context given here through the inherited _dbContext field, so they
    /// share one context and its lifetime.
    /// </summary>
    public TurnosLogReportesServices(DBContext dBContext)
        : base(dBContext)
    {
    }

    public async Task<List<TurnosLogReporte>> GetAllTurnosLogReports(DateTime startDate, DateTime endDate)
    {
        var logReportesRepository = new TurnosLogReportesRepository(_dbContext);

        return await logReportesRepository.GetAllTurnosLogReports(startDate, endDate);
    }

    public async Task<List<TurnosLogReporte>> GetTurnosBot(DateTime startDate, DateTime endDate)
    {
        var logReportesRepository = new TurnosLogReportesRepository(_dbContext);

        return await logReportesRepository.GetTurnosBot(startDate, endDate);
    }

    /// <summary>
    /// origen defaults to null and is handed to the repository as is; the repository decides how
    /// null is treated.
    /// </summary>
    public async Task<List<TurnosLogReporte>> GetTurnosByOrigen(DateTime startDate, DateTime endDate, string origen = null)
    {
        var logReportesRepository = new TurnosLogReportesRepository(_dbContext);

        return await logReportesRepository.GetTurnosByOrigen(startDate, endDate, origen);
    }

    /// <summary>
    /// reminders is typed as Object and passed through unchecked; the returned int comes straight
    /// from the repository.
    /// </summary>
    public async Task<int> InsertReminders(Object reminders)
    {
        var logReportesRepository = new TurnosLogReportesRepository(_dbContext);

        return await logReportesRepository.InsertReminders(reminders);
    }
}
