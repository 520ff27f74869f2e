/*
 * Passes calls straight through to a TareasPendientesIO, built in the constructor on the context's
 * connection and transaction as they stand then. Search returns the pending-task DTOs and
 * ExistenTareas returns only whether any exist, for the same four arguments.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models.DTO;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Zenmevo.ValdeRix.Repositories
{
    public class TareasPendientesRepository : ServiceWithDbContext
    {
        private readonly TareasPendientesIO tareasPendientesIO;

        public TareasPendientesRepository(DBContext dBContext) : base(dBContext)
        {
            tareasPendientesIO = new TareasPendientesIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public List<TareaPendienteDTO> Search(string EntityId, int RoleId, List<int> LoggedPersonRoleIDs, bool allTask)
        {
            return tareasPendientesIO.Search(EntityId, RoleId, LoggedPersonRoleIDs, allTask);
        }

        public bool ExistenTareas(string EntityId, int RoleId, List<int> LoggedPersonRoleIDs, bool allTask)
        {
            return tareasPendientesIO.ExistenTareas(EntityId, RoleId, LoggedPersonRoleIDs, allTask);
        }
    }
}
