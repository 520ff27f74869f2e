// Stands in for Microsoft.Owin.IOwinContext of the NuGet package Microsoft.Owin (not served here): only the
// Authentication manager that ChallengeResult calls.
using Microsoft.Owin.Security;

namespace Microsoft.Owin
{
    public interface IOwinContext
    {
        IAuthenticationManager Authentication { get; }
    }

    internal class OwinContext : IOwinContext
    {
        public IAuthenticationManager Authentication { get; } = new AuthenticationManager();
    }
}
