/*
 * Reads and writes TurnoMigracion records through TurnoMigracionIO. Every method first rebuilds
 * the _turnoMigracionIO field from the context's current connection and transaction, so the field
 * holds only the instance from the latest call. The queries are async and return lists. Insert and
 * Update are synchronous and return the record the IO layer hands back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Repositories
{
    public class TurnoMigracionRepository : ServiceWithDbContext
    {
        TurnoMigracionIO _turnoMigracionIO;

        public TurnoMigracionRepository(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// The optional migrated value is passed to the IO layer as is, null included.
        /// </summary>
        public async Task<List<TurnoMigracion>> GetAll(int? migrated = null)
        {
            _turnoMigracionIO = new TurnoMigracionIO(_dbContext.Connection, _dbContext.Transaction);
            return await _turnoMigracionIO.GetAll(migrated);
        }

        /// <summary>
        /// Same as the overload above, with the fechaDesde to fechaHasta window passed alongside
        /// migrated.
        /// </summary>
        public async Task<List<TurnoMigracion>> GetAll(DateTime fechaDesde, DateTime fechaHasta, int? migrated = null)
        {
            _turnoMigracionIO = new TurnoMigracionIO(_dbContext.Connection, _dbContext.Transaction);
            return await _turnoMigracionIO.GetAll(fechaDesde, fechaHasta, migrated);
        }

        /// <summary>
        /// Matches on sequence, natural person code and turno id together. The overload below
        /// searches by turno id alone.
        /// </summary>
        public async Task<List<TurnoMigracion>> Search(int sequence, int naturalPersonCode, int turnoId)
        {
            _turnoMigracionIO = new TurnoMigracionIO(_dbContext.Connection, _dbContext.Transaction);
            return await _turnoMigracionIO.Search(sequence, naturalPersonCode, turnoId);
        }

        public async Task<List<TurnoMigracion>> Search(int turnoId)
        {
            _turnoMigracionIO = new TurnoMigracionIO(_dbContext.Connection, _dbContext.Transaction);
            return await _turnoMigracionIO.Search(turnoId);
        }

        /// <summary>
        /// Insert and Update are not awaited like the queries: they block on the IO call and return
        /// its result directly.
        /// </summary>
        public TurnoMigracion Insert(TurnoMigracion turnoMigracion)
        {
            _turnoMigracionIO = new TurnoMigracionIO(_dbContext.Connection, _dbContext.Transaction);
            return _turnoMigracionIO.Insert(turnoMigracion);
        }

        public TurnoMigracion Update(TurnoMigracion turnoMigracion)
        {
            _turnoMigracionIO = new TurnoMigracionIO(_dbContext.Connection, _dbContext.Transaction);
            return _turnoMigracionIO.Update(turnoMigracion);
        }
    }
}
