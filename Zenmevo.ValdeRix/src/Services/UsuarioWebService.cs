/*
 * Updates a web user's contact details. The stored user is loaded by EntityID, and only its
 * Celular and Email are replaced from the argument before saving.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel;

namespace Zenmevo.ValdeRix.Services
{
    public class UsuarioWebService : ServiceWithDbContext
    {
        public UsuarioWebService(DBContext dBContext) : base(dBContext)
        {
        }

        public async Task UpdateAsync(UsuarioWeb usuarioWeb, bool incluirInactivos = false)
        {
            if (usuarioWeb == null)
            {
                throw new ArgumentNullException(nameof(usuarioWeb));
            }

            // EntityID and Alias must both be non-blank, though only EntityID is used for the
            // lookup. Setting incluirInactivos lets inactive users be found.
            if (string.IsNullOrWhiteSpace(usuarioWeb.EntityID) || string.IsNullOrWhiteSpace(usuarioWeb.Alias))
            {
                throw new BusinessException(Textos.DatosIncompletos);
            }
            var repo = new WebfeelRepository(_dbContext);
            var usuarioWebOriginal = repo.WebUsers.GetByEntityID(usuarioWeb.EntityID, incluirInactivos).FirstOrDefault();
            if (usuarioWebOriginal == null)
            {
                throw new BusinessException(Textos.NoSeEncuentraUsuario);
            }
            // Other fields of the incoming object are ignored, so the save keeps their stored
            // values.
            usuarioWebOriginal.Celular = usuarioWeb.Celular;
            usuarioWebOriginal.Email = usuarioWeb.Email;
            
            await repo.WebUsers.UpdateAsync(usuarioWebOriginal).ConfigureAwait(false);
        }
    }
}
