/*
 * Abstract switch telling whether the application itself generates authorizations.
 */
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class AutorizacionExternalService
    {
        public abstract bool AppGeneraAutorizaciones();
    }
}
