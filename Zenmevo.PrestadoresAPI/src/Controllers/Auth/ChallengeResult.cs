/*
 * Builds a Web API action result that asks the OWIN authentication layer to challenge the caller
 * with a named login provider. The constructor captures the controller's request and the
 * properties, and ExecuteAsync registers the challenge on that request's OWIN context before
 * returning a 401 whose WWW-Authenticate header names the same provider.
 */
using Microsoft.Owin.Security;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Auth
{
    public class ChallengeResult : IHttpActionResult
    {
        public ChallengeResult(string loginProvider, ApiController controller, AuthenticationProperties props = null)
        {
            LoginProvider = loginProvider;
            Request = controller.Request;
            // A null props argument becomes an empty AuthenticationProperties, so Challenge is
            // never handed null.
            Properties = props ?? new AuthenticationProperties();
        }

        public string LoginProvider { get; }

        public AuthenticationProperties Properties { get; }
        public HttpRequestMessage Request { get; }

        public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
        {
            Request.GetOwinContext().Authentication.Challenge(Properties, LoginProvider);

            // The 401 is linked to the originating request and carries the provider name as its
            // authentication scheme.
            HttpResponseMessage response = new HttpResponseMessage(HttpStatusCode.Unauthorized);
            response.RequestMessage = Request;
            response.Headers.WwwAuthenticate.Add(new System.Net.Http.Headers.AuthenticationHeaderValue(LoginProvider));
            return Task.FromResult(response);
        }
    }
}
