/*
 * Reads Indicaciones records asynchronously, either all of them, one by ID, or those for a
 * PrestacionID. Every read goes through one IndicacionesIO built in the constructor from the
 * context's connection and transaction as they are at that time.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class IndicacionesRepository : ServiceWithDbContext
    {
        private readonly IndicacionesIO indicacionesIO;

        public IndicacionesRepository(DBContext dBContext) : base(dBContext)
        {
            indicacionesIO = new IndicacionesIO(dBContext.Connection, dBContext.Transaction);
        }

        public async Task<IEnumerable<Indicaciones>> GetAll()
        {
            return await this.indicacionesIO.GetAll().ConfigureAwait(false);
        }

        public async Task<Indicaciones> Get(int IndicacionID)
        {
            return await this.indicacionesIO.Get(IndicacionID).ConfigureAwait(false);
        }

        /// <summary>
        /// Each method awaits with ConfigureAwait(false), so the code after the await does not need
        /// the caller's synchronization context.
        /// </summary>
        public async Task<IEnumerable<Indicaciones>> GetByPrestacion(string PrestacionID)
        {
            return await this.indicacionesIO.GetByPrestacion(PrestacionID).ConfigureAwait(false);
        }
    }
}
