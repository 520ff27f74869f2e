/*
 * Always returns true, so this integration reports that it manages copays.
 */
using Zenmevo.ValdeRix.ExternalIO.Services;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class CopagoSGHService : CopagoExternalService
    {
        public override bool AppManejaCopagos()
        {
            return true;
        }
    }
}
