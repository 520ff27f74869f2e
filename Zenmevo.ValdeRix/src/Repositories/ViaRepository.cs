/*
 * Reads Via records through a ViaIO built on dbContextPharma's connection and transaction. The
 * constructor throws ArgumentNullException if either context is null. GetAll passes its
 * useCatalogMWAlfabeta flag straight to ViaIO.GetAll.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ViaRepository
    {
        private readonly ViaIO viasIO;
        public ViaRepository(DBContext dBContextWebFeel, DBContext dbContextPharma)
        {
            if (dBContextWebFeel == null) throw new ArgumentNullException(nameof(dBContextWebFeel));
            if (dbContextPharma == null) throw new ArgumentNullException(nameof(dbContextPharma));

            viasIO = new ViaIO(dbContextPharma.Connection, dbContextPharma.Transaction);
        }

        /// <summary>
        /// Obtener todas las vias farmacologica
        /// </summary>
        public async Task<IEnumerable<Via>> GetAll(bool useCatalogMWAlfabeta = false)
        {
            return await viasIO.GetAll(useCatalogMWAlfabeta).ConfigureAwait(false);
        }
    }
}
