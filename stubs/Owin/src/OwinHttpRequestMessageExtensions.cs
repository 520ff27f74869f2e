// Stands in for System.Net.Http.OwinHttpRequestMessageExtensions of the NuGet package
// Microsoft.AspNet.WebApi.Owin (not served here). With no OWIN host, the request's context is made on first
// use and kept in the request's properties under the key the real package reads.
using Microsoft.Owin;

namespace System.Net.Http
{
    public static class OwinHttpRequestMessageExtensions
    {
        private const string OwinContextKey = "MS_OwinContext";

        public static IOwinContext GetOwinContext(this HttpRequestMessage request)
        {
            if (!request.Properties.TryGetValue(OwinContextKey, out object context))
            {
                context = new OwinContext();
                request.Properties[OwinContextKey] = context;
            }
            return (IOwinContext)context;
        }
    }
}
