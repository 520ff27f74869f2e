/*
 * Gets the next value of a generic counter through a ContadoresGenericosIO built for each call on
 * the context's connection and transaction.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using System;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ContadoresGenericosRepository : ServiceWithDbContext
    {
        public ContadoresGenericosRepository(Services.DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Incrementar el valor y obtener el valor incrementado
        /// </summary>
        public async Task<int> GetNextValueAsync(int idContador)
        {
            // The IO object is created for each call and shares the context's transaction, so the
            // increment commits or rolls back with the caller's work.
            var dao = new ContadoresGenericosIO(_dbContext.Connection, _dbContext.Transaction);
            // ConfigureAwait(false) means the code after the await does not go back to the calling
            // synchronization context.
            return await dao.GetNextValueAsync(idContador).ConfigureAwait(false);
        }
    }
}
