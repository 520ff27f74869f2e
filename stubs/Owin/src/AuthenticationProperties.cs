// Stands in for Microsoft.Owin.Security.AuthenticationProperties of the NuGet package Microsoft.Owin (not served
// here): the empty set of properties that ChallengeResult passes to a challenge.
namespace Microsoft.Owin.Security
{
    public class AuthenticationProperties
    {
    }
}
