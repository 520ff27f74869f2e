/*
 * Manages user accounts through one UsuarioIO, built in the constructor from the context's
 * connection and transaction. Reads fetch rows by alias, by alias or mail, by EntityID or by
 * external id, then map them to Usuario objects with UsuarioParseXML. Writes hash the plain Clave
 * with SecurityService.HashPassword, or keep the stored hash, before ConsolidatedXml is rebuilt
 * and the IO layer is called.
 */
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Repositories
{
    public class UsersRepository : ServiceWithDbContext
    {
        private UsuarioIO usuarioIO;
        public UsersRepository(DBContext dBContext) : base(dBContext)
        {
            usuarioIO = new UsuarioIO(_dbContext.Connection, _dbContext.Transaction);
        }

        public IEnumerable<Usuario> GetByAlias(string Alias = null)
        {

            var result = usuarioIO.Get(Alias);

            return AppConfig.Mappers.UsuarioParseXML(result);
        }

        public IEnumerable<Usuario> GetByAliasOrMail(string aliasOrMail)
        {
            var result = usuarioIO.GetByAliasOrMail(aliasOrMail);

            return AppConfig.Mappers.UsuarioParseXML(result);
        }

        public IEnumerable<Usuario> GetByEntityID(string entityID)
        {
            var result = usuarioIO.GetByEntityID(entityID);

            return AppConfig.Mappers.UsuarioParseXML(result);
        }

        public async Task<Usuario> InsertAsync(Usuario usuario)
        {
            if (usuario == null)
            {
                throw new ArgumentNullException(nameof(usuario));
            }

            // An alias that usuarioIO.Get already returns stops the insert with a
            // BusinessException. The check and the insert are separate calls.
            if (usuarioIO.Get(usuario.Alias).Any())
            {
                throw new BusinessException("El usuario ya se encuentra creado");
            }

            // The hash is set before the XML is generated, so the mapper sees HashedPassword
            // already filled in.
            usuario.HashedPassword = SecurityService.HashPassword(usuario.Clave);
            usuario.ConsolidatedXml = AppConfig.Mappers.UsuarioGenerateXML(usuario);

            return await usuarioIO.InsertAsync(usuario).ConfigureAwait(false);
        }

        public IEnumerable<Usuario> Search(string alias = null)
        {
            var result = usuarioIO.Search(alias);

            return AppConfig.Mappers.UsuarioParseXML(result);
        }

        public IEnumerable<Usuario> SearchByExternalID(string ExternalID, string EmpresaID, Roles RoleID = Roles.Usuario, Roles RoleRelatedID = Roles.SistemaExterno)
        {
            // By default, Roles.Usuario is passed as the role and Roles.SistemaExterno as the
            // related role. The null argument is left unset.
            var result = usuarioIO.SearchByExternalID(RoleID, ExternalID, EmpresaID, null, RoleRelatedID).ToList();

            return AppConfig.Mappers.UsuarioParseXML(result);
        }

        public async Task<Usuario> UpdateAsync(Usuario usuario)
        {
            if (usuario == null)
            {
                throw new ArgumentNullException(nameof(usuario));
            }

            // A null, empty or whitespace Clave keeps the current password by copying the stored
            // hash from the database row. Any other Clave is hashed anew.
            if (String.IsNullOrWhiteSpace(usuario.Clave))
            {
                // Single throws if the EntityID matches no user or more than one.
                var userDB = GetByEntityID(usuario.EntityID).Single();
                usuario.HashedPassword = userDB.HashedPassword;
            }
            else
            {
                usuario.HashedPassword = SecurityService.HashPassword(usuario.Clave);
            }

            // The XML is regenerated on every update, overwriting whatever ConsolidatedXml the
            // caller sent.
            usuario.ConsolidatedXml = AppConfig.Mappers.UsuarioGenerateXML(usuario);

            await usuarioIO.UpdateAsync(usuario).ConfigureAwait(false);

            return usuario;
        }
    }
}
