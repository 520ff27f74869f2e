/*
 * Exposes the rescheduling statistics query as a service. The call is handed to
 * TurnosEstadisticaIO, which is built on the context's current connection and transaction, so the
 * query runs inside any transaction already open on that DBContext.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.Webfeel.Models.Turnos.Estadisticas;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Services.Turnos.Estadisticas
{
    public class TurnosEstadisticasService : ServiceWithDbContext
    {
        public TurnosEstadisticasService(DBContext dBContext) : base(dBContext)
        {

        }

        public async Task<IEnumerable<Reprogramacion>> GetEstadisticaReprogramacion(ReprogramacionParametros parametros)
        {
            return await new TurnosEstadisticaIO(_dbContext.Connection, _dbContext.Transaction)
                .GetEstadisticaReprogramacion(parametros)
                .ConfigureAwait(false);
        }
    }
}
