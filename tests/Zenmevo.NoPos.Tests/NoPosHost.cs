/*
 * Builds AuthorizationServices from an HLServerAuthorizationBridge and two SqlConnectionFactory
 * instances for loopback databases, so tests wire the services in one place. Each call builds new
 * instances.
 */
using Zenmevo.NoPos.Application.Services;
using Zenmevo.ValdeRix;
using Zenmevo.ValdeRix.Services.HLServer;

namespace Zenmevo.NoPos.Tests;

/// <summary>
/// The services built as their host builds them (the README's example).
/// </summary>
internal static class NoPosHost
{
    private const string NoPosDb = "Server=127.0.0.1;Database=NoPos;User ID=nopos;Password=nopos;";
    private const string WebfeelDb = "Server=127.0.0.1;Database=WebfeelHC;User ID=webfeel;Password=webfeel;";

    public static AuthorizationServices CreateAuthorizationServices()
    {
        var bridge = new HLServerAuthorizationBridge("http://127.0.0.1:8080/WebServiceTransport.asmx", "HLSERVER-ENTITY-ID");
        // The NoPos factory goes second and the Webfeel factory third.
        return new AuthorizationServices(bridge, new SqlConnectionFactory(NoPosDb), new SqlConnectionFactory(WebfeelDb));
    }
}
