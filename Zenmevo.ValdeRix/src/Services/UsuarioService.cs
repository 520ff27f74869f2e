using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Zenmevo.ValdeRix.Messaging;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Messaging;

namespace Zenmevo.ValdeRix.Services
{
    /// <summary>
    /// Back-office users (role Usuario, 998): lookup by alias, creation and update, plus the
    /// password reset mail. Each call works on the context's current transaction.
    /// </summary>
    public class UsuarioService : ServiceWithDbContext
    {
        public UsuarioService(DBContext dBContext) : base(dBContext)
        {
        }

        /// <summary>
        /// Null when no user has the alias (or no alias is given).
        /// </summary>
        public Usuario GetUserByAlias(string alias)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return null;
            }

            return new UsersRepository(_dbContext).GetByAlias(alias).FirstOrDefault();
        }

        /// <summary>
        /// The user with the alias, else the web user with it (inactive ones included); null when
        /// the alias is free.
        /// </summary>
        public Usuario GetUserThenWebUserByAlias(string alias)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return null;
            }

            return GetUserByAlias(alias)
                ?? new WebUsersRepository(_dbContext).GetByAlias(alias, null, true).FirstOrDefault();
        }

        /// <summary>
        /// Adds the role Usuario to the user's EntityID. A Clave is hashed; without one the
        /// HashedPassword given is stored as it is.
        /// </summary>
        public Usuario CrearUsuario(Usuario usuario)
        {
            if (GetUserByAlias(usuario.Alias) != null)
            {
                throw new BusinessException(Textos.UsuarioYaExiste);
            }

            if (!string.IsNullOrWhiteSpace(usuario.Clave))
            {
                usuario.HashedPassword = SecurityService.HashPassword(usuario.Clave);
            }

            usuario.ConsolidatedXml = AppConfig.Mappers.UsuarioGenerateXML(usuario);
            return new UsuarioIO(_dbContext.Connection, _dbContext.Transaction).Insert(usuario);
        }

        /// <summary>
        /// A Clave is hashed; otherwise the HashedPassword given is stored.
        /// </summary>
        public async Task UpdateUsuario(Usuario usuario)
        {
            if (!string.IsNullOrWhiteSpace(usuario.Clave))
            {
                usuario.HashedPassword = SecurityService.HashPassword(usuario.Clave);
            }

            usuario.ConsolidatedXml = AppConfig.Mappers.UsuarioGenerateXML(usuario);
            await new UsuarioIO(_dbContext.Connection, _dbContext.Transaction).UpdateAsync(usuario).ConfigureAwait(false);
        }

        /// <summary>
        /// Sends the link to choose a new password; the user's ActivationToken must already be
        /// set. The organization name and logo are optional.
        /// </summary>
        public static void SendPasswordResetMail(UsuarioWeb usuario, string urlCliente, EmailSenderConfig emailSenderConfig,
            string remitente, string organizationName = null, string logoUrl = null)
        {
            if (urlCliente == null || emailSenderConfig == null || remitente == null)
            {
                throw new ArgumentException(Resources.ErroresInternos.EmailErrorConfiguracion);
            }

            // Without names of its own the user is greeted with the patient's.
            string visibleUserName = string.IsNullOrWhiteSpace(usuario.Names) && usuario.Paciente != null
                ? $"{usuario.Paciente.SurNames} {usuario.Paciente.Names}"
                : $"{usuario.SurNames} {usuario.Names}";

            urlCliente += urlCliente.Contains('?') ? "&" : "?";

            string resetLinkHtml = $"<a href='{urlCliente}cmd=resetpassword&t={HttpUtility.UrlEncode(usuario.ActivationToken)}'>{Textos.HagaClickAqui}</a>";
            string logoHtml = string.IsNullOrWhiteSpace(logoUrl) ? "" : $"<p><img src='{HttpUtility.HtmlAttributeEncode(logoUrl)}' /></p>";
            string titulo = string.IsNullOrWhiteSpace(organizationName) ? Textos.SistemaDeTurnos : organizationName;
            string body = $"{logoHtml}<h2>{HttpUtility.HtmlEncode(titulo)}</h2><p><b>{HttpUtility.HtmlEncode(visibleUserName)}</b></p>" +
                $"<p>Se pidió restablecer la contraseña del usuario {HttpUtility.HtmlEncode(usuario.Alias)}.</p>" +
                $"<p>Para elegir una contraseña nueva siga este enlace:</p>{resetLinkHtml}";

            EmailMessage msg = new EmailMessage
            {
                Body = body,
                IsHtml = true,
                Subject = "Restablecer contraseña",
                RecipientAdresses = new List<string>() { usuario.Email }
            };

            var result = new EmailSender().Send(msg, emailSenderConfig, remitente);

            if (!result.success)
            {
                throw new BusinessException(Resources.ErroresInternos.ErrorEnvioMail);
            }
        }
    }
}
