/*
 * Reads sessions through SesionesIO, building a new IO object on each call from the context's
 * current connection and transaction. Each query therefore runs inside whatever transaction the
 * DBContext holds at that moment.
 */
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Services;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
  public class SesionesRepository : ServiceWithDbContext
  {
    public SesionesRepository(DBContext dBContext) : base(dBContext)
    {
    }

    public async Task<IEnumerable<Sesion>> Search(CriterioBuscaSesiones criterio)
    {
      if (criterio == null)
      {
        throw new ArgumentNullException(nameof(criterio));
      }

      SesionesIO IO = new SesionesIO(_dbContext.Connection, _dbContext.Transaction);

      // ConfigureAwait(false) lets the continuation resume without the captured synchronization
      // context.
      return await IO.Search(criterio).ConfigureAwait(false);
    }

    public Sesion GetSesion(int IdSesion, DateTime? fechaCita)
    {
      SesionesIO IO = new SesionesIO(_dbContext.Connection, _dbContext.Transaction);

      return IO.GetSesion(IdSesion, fechaCita);
    }
  }
}
