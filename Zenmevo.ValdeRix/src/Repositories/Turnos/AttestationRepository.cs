/*
 * Reads and inserts attestation links for an attention ID. Each call builds a new AttestationIO on
 * the shared DBContext's connection and transaction, so both operations run inside whatever
 * transaction that context currently holds.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.Turnos;
using Zenmevo.Webfeel.Models;
using System.Threading.Tasks;

namespace Zenmevo.ValdeRix.Repositories.Turnos
{
    public class AttestationRepository : ServiceWithDbContext
    {
        private AttestationIO attestationIO;

        public AttestationRepository(DBContext dBContext) : base(dBContext)
        {
        }


        /// <summary>
        /// A null actTypeId is passed through to the IO layer unchanged.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<Attestation>> GetAttestationAsync(string IDAtencion, int? actTypeId = null) =>
            await new AttestationIO(_dbContext.Connection, _dbContext.Transaction).GetAttestationAsync(IDAtencion, actTypeId).ConfigureAwait(false);

        public async Task AddActAsync(string idAtencion, string actID, string relationType)=>
            await new AttestationIO(_dbContext.Connection, _dbContext.Transaction).InsertAsync(idAtencion, actID, relationType).ConfigureAwait(false);

    }
}
