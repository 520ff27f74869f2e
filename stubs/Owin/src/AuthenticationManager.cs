// Stands in for Microsoft.Owin.Security.IAuthenticationManager and its AuthenticationResponseChallenge of the
// NuGet package Microsoft.Owin (not served here). With no OWIN middleware to act on it, Challenge only records
// the challenge, as the real manager does for the middleware to read later.
namespace Microsoft.Owin.Security
{
    public interface IAuthenticationManager
    {
        AuthenticationResponseChallenge AuthenticationResponseChallenge { get; }

        void Challenge(AuthenticationProperties properties, params string[] authenticationTypes);
    }

    public class AuthenticationResponseChallenge
    {
        public AuthenticationResponseChallenge(string[] authenticationTypes, AuthenticationProperties properties)
        {
            AuthenticationTypes = authenticationTypes;
            Properties = properties;
        }

        public string[] AuthenticationTypes { get; }
        public AuthenticationProperties Properties { get; }
    }

    internal class AuthenticationManager : IAuthenticationManager
    {
        public AuthenticationResponseChallenge AuthenticationResponseChallenge { get; private set; }

        public void Challenge(AuthenticationProperties properties, params string[] authenticationTypes)
        {
            AuthenticationResponseChallenge = new AuthenticationResponseChallenge(authenticationTypes, properties);
        }
    }
}
