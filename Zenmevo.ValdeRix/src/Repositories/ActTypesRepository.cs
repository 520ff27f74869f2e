/*
 * Reads act types by building a fresh ActTypeIO from the shared DBContext's connection and
 * transaction on every call and awaiting its matching query. Because of this, each read takes part
 * in whatever transaction the context holds at the moment the method runs.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System.Threading.Tasks;
using System.Data.SqlClient;
using Dapper;
using Newtonsoft.Json;
using System.Collections.Generic;
using System;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.Repositories
{
    public class ActTypesRepository : ServiceWithDbContext
    {
        public ActTypesRepository(DBContext dBContext) : base(dBContext)
        { }

        /// <summary>
        /// A null rendererType is passed to the IO query unchanged.
        /// </summary>
        public async Task<IEnumerable<ActType>> GetAllAsync(RendererType? rendererType = null)
        {
            ActTypeIO io = new ActTypeIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.GetAllAsync(rendererType).ConfigureAwait(false);
        }

        public async Task<ActType> GetAsync(int actTypeID, RendererType? rendererType = null)
        {
            ActTypeIO io = new ActTypeIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.GetAsync(actTypeID, rendererType).ConfigureAwait(false);
        }

        /// <summary>
        /// The role IDs go straight to the IO's GetAvailableByRole, with no filtering or
        /// deduplication here.
        /// </summary>
        public async Task<IEnumerable<ActType>> GetAvailableByRoles(IEnumerable<int> roles)
        {
            ActTypeIO io = new ActTypeIO(_dbContext.Connection, _dbContext.Transaction);
            return await io.GetAvailableByRole(roles).ConfigureAwait(false);
        }
    }
}
