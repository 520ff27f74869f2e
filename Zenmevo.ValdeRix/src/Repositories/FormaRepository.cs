/*
 * Reads Forma records asynchronously through a single FormaIO. Both contexts are required and
 * null-checked, but only the pharma context's connection and transaction are used to build that
 * IO.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class FormaRepository
    {

        private readonly FormaIO formasIO;

        public FormaRepository(DBContext dBContextWebFeel, DBContext dbContextPharma)
        {
            if (dBContextWebFeel == null) throw new ArgumentNullException(nameof(dBContextWebFeel));
            if (dbContextPharma == null) throw new ArgumentNullException(nameof(dbContextPharma));
            this.formasIO = new FormaIO(dbContextPharma.Connection, dbContextPharma.Transaction);
        }

        public async Task<IEnumerable<Forma>> GetAll(bool useCatalogMWAlfabeta = false)
        {
            // The flag is forwarded unchanged to FormaIO. ConfigureAwait(false) lets the
            // continuation run without the captured synchronization context.
            return await this.formasIO.GetAll(useCatalogMWAlfabeta).ConfigureAwait(false);
        }
    }
}
