/*
 * Log-item repository over a LogIO that is created once, in the constructor, with the context's
 * connection and transaction.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Models;
using System;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
  public class TurnosLogRepository : ServiceWithDbContext
  {
    /// <summary>
    /// private protected makes the field visible only to derived classes in the same assembly.
    /// </summary>
    private protected readonly LogIO logIO;
    public TurnosLogRepository(DBContext dBContext) : base(dBContext)
    {
      logIO = new LogIO(_dbContext.Connection, _dbContext.Transaction);
    }

    public LogItem Get(int ID)
    {
      return logIO.Get(ID);
    }

    /// <summary>
    /// Returns whatever int LogIO.Set yields; a null item is rejected before any database call.
    /// </summary>
    public int Insert(LogItem logItem)
    {

      if (logItem == null)
      {
        throw new ArgumentNullException(nameof(logItem));
      }

      return logIO.Set(logItem);
    }
  }
}
