/*
 * Records an attachment by passing the values to an IO object bound to the context's current
 * connection and transaction.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;

namespace Zenmevo.ValdeRix.Repositories
{
    public class AdjuntosTasyRepository : ServiceWithDbContext
    {
        private AdjuntosTasyIO _AdjuntosTasyIO;
        public AdjuntosTasyRepository(DBContext dBContext) : base(dBContext)
        { }

        public void Insert(int nroAtendimiento, string nombreArchivo, string personaFisica, int tipoArchivoId)
        {
            // The field is replaced on every call, so it keeps only the most recent IO.
            _AdjuntosTasyIO = new AdjuntosTasyIO(_dbContext.Connection, _dbContext.Transaction);
            _AdjuntosTasyIO.Insert(nroAtendimiento, nombreArchivo, personaFisica, tipoArchivoId);

        }

    }
}
