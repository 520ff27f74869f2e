/*
 * Pages through and inserts Indicacion records asynchronously. Both contexts must be non-null, but
 * only the pharma context supplies the connection and transaction for the IndicacionIO built in
 * the constructor.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.General;
using System;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class IndicacionRepository
    {
        private IndicacionIO IndicacionIO;

        public IndicacionRepository(DBContext dBContextWebFeel, DBContext dbContextPharma)
        {
            if (dBContextWebFeel == null) throw new ArgumentNullException(nameof(dBContextWebFeel));
            if (dbContextPharma == null) throw new ArgumentNullException(nameof(dbContextPharma));

            this.IndicacionIO = new IndicacionIO(dbContextPharma.Connection, dbContextPharma.Transaction);
        }

        /// <summary>
        /// start and limit select the page. coditem and desc are optional filters passed to the IO
        /// as is.
        /// </summary>
        public async Task<PagedList<Indicacion>> GetAll(int start, int limit, string coditem = null, string desc = null )
        {
            return await this.IndicacionIO.GetAll(start, limit, coditem, desc).ConfigureAwait(false);
        }

        public async Task<Indicacion> Insert(Indicacion indicacion)
        {
            return await this.IndicacionIO.Insert(indicacion).ConfigureAwait(false);
        }
    }
}
