<%@ Application Language="C#" Inherits="Zenmevo.PrestadoresAPI.Startup" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Security.Claims" %>
<script runat="server">
    // Stands in for the sign-in service that issues the claims WAController reads (it is not part of this
    // repository): a request that names a user in the X-Webfeel-Usuario header is signed in with the claims
    // WebfeelRoles, Empresas and Sedes taken as they are (JSON arrays) from the headers of those names.
    // For local runs only: nothing checks who sent the headers.
    protected void Application_AuthenticateRequest(object sender, EventArgs e)
    {
        var alias = Request.Headers["X-Webfeel-Usuario"];
        if (string.IsNullOrEmpty(alias))
        {
            return;
        }

        var claims = new List<Claim> { new Claim(ClaimTypes.Name, alias) };
        foreach (var type in new[] { "WebfeelRoles", "Empresas", "Sedes" })
        {
            var value = Request.Headers["X-Webfeel-" + type];
            if (value != null)
            {
                claims.Add(new Claim(type, value));
            }
        }
        Context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "X-Webfeel-Usuario"));
    }
</script>
