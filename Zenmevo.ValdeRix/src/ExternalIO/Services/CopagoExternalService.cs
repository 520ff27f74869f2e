/*
 * Abstract switch telling whether the application handles copayments.
 */
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ExternalIO.Services
{
    public abstract class CopagoExternalService
    {
        public abstract bool AppManejaCopagos();
    }
}
