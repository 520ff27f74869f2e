using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace Zenmevo.ValdeRix.Repositories
{
    /// <summary>
    /// User repository that stores each user together with a consolidated XML built from its
    /// fields, and reads users back by parsing that XML.
    /// </summary>
    public class WebUsersRepository : ServiceWithDbContext
    {
        private readonly UsuarioWebIO usuarioWebIO;

        public WebUsersRepository(DBContext dBContext) : base(dBContext)
        {
            // The IO object captures the connection and transaction at construction, so it keeps
            // using that transaction for the life of this repository.
            usuarioWebIO = new UsuarioWebIO(_dbContext.Connection,this._dbContext.Transaction);
        }

        /// <summary>
        /// Obtener un usuario web por su alias incluyendo el XML con todos sus datos enriquecidos
        /// </summary>
        /// <param name="Alias"></param>
        /// <param name="Clave">si se le envía la contraseña la utiliza para hacer el login o la busqueda.</param>
        /// <param name="incluirInactivos"></param>
        /// <returns></returns>
        public List<UsuarioWeb> GetByAlias(string Alias = null,string Clave = null, bool incluirInactivos = false)
        {
            // Passing Clave makes the lookup also match on the password; leaving it null searches
            // by alias only.
            return AppConfig.Mappers.UsuarioWebParseXML(
                 usuarioWebIO.GetUsuario(Alias, Clave, incluirInactivos)
                ).ToList();
        }

        /// <summary>
        /// Obtener todos los usuarios web
        /// </summary>
        /// <param name="incluirInactivos"></param>
        /// <returns></returns>
        public IEnumerable<UsuarioWeb> GetAll(bool incluirInactivos = false)
        {
            return AppConfig.Mappers.UsuarioWebParseXML(
                 usuarioWebIO.GetAll(incluirInactivos)
                );
        }

        public UsuarioWeb GetUserByToken(string t)
        {
            return AppConfig.Mappers.UsuarioWebParseXML(
                usuarioWebIO.GetUserByToken(t));
        }

        /// <summary>
        /// Obtener un usuario por su entidad: Deberia de ser solo uno
        /// </summary>
        /// <param name="EntityID"></param>
        /// <param name="incluirInactivos"></param>
        /// <returns></returns>
        public List<UsuarioWeb> GetByEntityID(string EntityID, bool incluirInactivos = false)
        {
            return AppConfig.Mappers.UsuarioWebParseXML(
                 usuarioWebIO.GetByEntityID(EntityID, incluirInactivos)
                ).ToList();
        }

        public List<UsuarioWeb> GetByEntRoleID(int EntRoleID, bool incluirInactivos = false)
        {
            return AppConfig.Mappers.UsuarioWebParseXML(
                 usuarioWebIO.GetByEntRoleID(EntRoleID, incluirInactivos)
                ).ToList();
        }

        /// <summary>
        /// Obtener un usuario por su correo electrónico
        /// </summary>
        /// <param name="email"></param>
        /// <param name="incluirInactivos"></param>
        /// <returns></returns>
        public List<UsuarioWeb> GetUsuarioByMail(string email, bool incluirInactivos = false)
        {
            return AppConfig.Mappers.UsuarioWebParseXML(
                usuarioWebIO.GetUsuarioByMail(email, incluirInactivos)).ToList();
        }


        /// <summary>
        /// Obtener un usuario por su Alias o mail
        /// </summary>
        /// <param name="dato"></param>
        /// <param name="incluirInactivos"></param>
        /// <returns></returns>
        public List<UsuarioWeb> GetUsuarioByAliasOMail(string dato, bool incluirInactivos = false)
        {
            return AppConfig.Mappers.UsuarioWebParseXML(
                 usuarioWebIO.GetUsuarioByAliasOMail(dato, incluirInactivos)).ToList();
        }


        /// <summary>
        /// Actualizar un usuario web
        /// </summary>
        /// <param name="usuarioWeb"></param>        
        /// <returns></returns>
        public async Task UpdateAsync(UsuarioWeb usuarioWeb)
        {
            if (usuarioWeb == null) { throw new ArgumentNullException(nameof(usuarioWeb)); }
            // With no new password and no hash supplied, the stored hash is copied over so the
            // update does not blank the password.
            if (string.IsNullOrWhiteSpace(usuarioWeb.Clave) && string.IsNullOrEmpty(usuarioWeb.HashedPassword))
            {
                // Single throws when the EntRoleID matches no user or more than one; inactive
                // users are included in the lookup.
                var user = GetByEntRoleID(usuarioWeb.EntRoleID, true).Single();
                usuarioWeb.HashedPassword = user.HashedPassword;
            }
            else if (!string.IsNullOrWhiteSpace(usuarioWeb.Clave))
            {
                usuarioWeb.HashedPassword = SecurityService.HashPassword(usuarioWeb.Clave);
            }


            // The XML is regenerated after the hash is settled so it holds the final password
            // value.
            usuarioWeb.ConsolidatedXml = AppConfig.Mappers.UsuarioWebGenerateXML(usuarioWeb);
            await usuarioWebIO.UpdateAsync(usuarioWeb).ConfigureAwait(false);
        }

        /// <summary>
        /// Crear un usuario web
        /// </summary>
        /// <param name="usuarioWeb"></param>        
        /// <returns></returns>
        public async Task<UsuarioWeb> InsertAsync(UsuarioWeb usuarioWeb)
        {
            if (usuarioWeb == null) { throw new ArgumentNullException(nameof(usuarioWeb)); }
            // Inactive users are counted too, so an entity or alias belonging to a deactivated
            // user cannot be reused.
            var cnt_entity = usuarioWebIO.GetByEntityID(usuarioWeb.EntityID, true).Count;
            if (0 != cnt_entity)
                throw new Exception(Textos.UsuarioYaExiste);

            // A blank Clave leaves HashedPassword as the caller set it.
            if (!string.IsNullOrWhiteSpace(usuarioWeb.Clave))
            {
                usuarioWeb.HashedPassword = SecurityService.HashPassword(usuarioWeb.Clave);
            }

            // Passing a null Clave makes this an alias-only check.
            var cnt_alias = usuarioWebIO.GetUsuario(usuarioWeb.Alias, null,true).Count;
            if (0 != cnt_alias)
                throw new Exception(Textos.UsuarioYaExiste);
            
            // Built after hashing so the stored XML carries the hash.
            usuarioWeb.ConsolidatedXml = AppConfig.Mappers.UsuarioWebGenerateXML(usuarioWeb);

            return await usuarioWebIO.InsertAsync(usuarioWeb).ConfigureAwait(false);
        }

        public async Task ActivaUsuario(string t)
        {
            await usuarioWebIO.ActivaUsuario(t).ConfigureAwait(false);
        }

        
    }
}
