/*
 * Reads GrupoCoberturaDTO records through one GruposCoberturaIO created in the constructor. That
 * IO keeps the context's connection and transaction as they were at that time.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Repositories
{
    public class GruposCoberturaRepository : ServiceWithDbContext
    {
        private readonly GruposCoberturaIO gruposCoberturaIO;

        public GruposCoberturaRepository(DBContext dBContext) : base(dBContext)
        {
            gruposCoberturaIO = new GruposCoberturaIO(dBContext.Connection, dBContext.Transaction);
        }

        public IEnumerable<GrupoCoberturaDTO> GetAll()
        {
            return gruposCoberturaIO.GetAll();
        }
        /// <summary>
        /// GetGrupos and GetAll return the same DTO type, and how their row sets differ is decided
        /// in the IO.
        /// </summary>
        public IEnumerable<GrupoCoberturaDTO> GetGrupos()
        {
            return gruposCoberturaIO.GetGrupos();
        }
    }
}
