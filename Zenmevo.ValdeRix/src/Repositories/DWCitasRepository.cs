/*
 * Hands a list of procedure IDs to a DWCitasIO, created once on the context's connection and
 * transaction, and returns the string list it produces.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.Turnos;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class DWCitasRepository : ServiceWithDbContext
    {
        private readonly DWCitasIO _dwCitasIO;

        public DWCitasRepository(Services.DBContext dBContext) : base(dBContext)
        {
            _dwCitasIO = new DWCitasIO(dBContext.Connection, dBContext.Transaction);
        }

        /// <summary>
        /// The list is forwarded unchanged, and any filtering or handling of an empty list is left
        /// to DWCitasIO.
        /// </summary>
        public async Task<List<string>> GetProcedimientosLiquidadosByIdsAsync(List<string> procedureIds)
        {
            return await _dwCitasIO.GetProcedimientosLiquidadosByIdsAsync(procedureIds);
        }
    }
}
