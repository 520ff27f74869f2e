/*
 * Exposes two GET actions over pending tasks, both delegating to a TareasPendientesRepository
 * built on the base controller's dbContext. Each passes the requested entity and role together
 * with the caller's role IDs and the TareasPendientesOtros access flag to the repository; Search
 * returns the matching list and ExistenTareas only a yes or no.
 */
using log4net.Util;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models.DTO;
using System.Collections.Generic;
using System.Net.Http;
using System.Web;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.TareasPendientes
{
    public class TareasPendientesController : WAController
    {
        private readonly TareasPendientesRepository tareasPendientesRepo;

        public TareasPendientesController() : base()
        {
            // The base constructor has already run, so dbContext exists here and is disposed by
            // the base Dispose.
            tareasPendientesRepo = new TareasPendientesRepository(dbContext);
        }

        [HttpGet]
        public List<TareaPendienteDTO> Search(string EntityId, int RoleId)
        {
            // RequestAppPermissions is assigned only for authenticated identities, so these
            // actions depend on the inherited Authorize requirement.
            var access = RequestAppPermissions.TareasPendientesOtros.AccessFlag;
            return tareasPendientesRepo.Search(EntityId, RoleId, LoggedPersonRoleIDs, access);
        }

        [HttpGet]
        public bool ExistenTareas(string EntityId, int RoleId)
        {
            var access = RequestAppPermissions.TareasPendientesOtros.AccessFlag;
            return tareasPendientesRepo.ExistenTareas(EntityId, RoleId, LoggedPersonRoleIDs, access);
        }
    }
}
