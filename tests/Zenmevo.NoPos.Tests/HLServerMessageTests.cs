/*
 * Checks the ECLAIM XML documents HLServerAuthorizationBridge builds for authorization,
 * eligibility and cancellation by reading fields back through XPath. It also checks how the bridge
 * reads a reply that a local HttpListener serves inside a SOAP envelope.
 */
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.ValdeRix.Services.HLServer;
using Claims = Zenmevo.Webfeel.Models.Claims;

namespace Zenmevo.NoPos.Tests;

/// <summary>
/// The message AuthorizationServices sends to the HLServer for each kind of request.
/// </summary>
public class HLServerMessageTests
{
    /// <summary>
    /// Points at port 1 on loopback; the message-building test only builds documents and sends
    /// nothing.
    /// </summary>
    private static readonly HLServerAuthorizationBridge Bridge = new("http://127.0.0.1:1/", "HLSERVER");

    /// <summary>
    /// The transaction id is the request's RequestID (7) except for a cancellation, which uses its
    /// own ID (9). Only a cancellation fills ID_CONTROL_FINANCIADOR, taken from
    /// AuthorizationControlCode, and it lists the single practice P1 instead of A1 and A2, while
    /// eligibility lists none.
    /// </summary>
    [Theory]
    [InlineData("autorizar", "ZQA_Z02", "7", "A1:1,A2:2", "")]
    [InlineData("elegibilidad", "ZQI_Z01", "7", "", "")]
    [InlineData("cancelar", "ZQA_Z04", "9", "P1:1", "CF-1")]
    public void Each_request_kind_builds_its_use_case(string kind, string casoUso, string idTransaccion, string practicas, string idControlFinanciador)
    {
        var auth = new Claims.AuthorizationRequest
        {
            RequestID = 7, HealthCoverageExternalCode = "OS1", AffiliateNumber = "123", ProviderExternalCode = "PR",
            MedicalPracticeExternalCode = "P1", Quantity = 1,
            AuthorizationPracticesRequest = [new() { ExternalID = "A1", SetID = 1, Quantity = 1 }, new() { ExternalID = "A2", SetID = 2, Quantity = 2 }],
        };
        XDocument doc = kind switch
        {
            "autorizar" => Bridge.ObtenerXDocumentAutorizar(auth),
            "elegibilidad" => Bridge.ObtenerXDocumentElegibilidad(new Claims.ElegibilityRequest { RequestID = 7, HealthCoverageExternalCode = "OS1", AffiliateNumber = "123", ProviderExternalCode = "PR" }),
            _ => Bridge.ObtenerXDocumentCancelar(new Claims.CancellationRequest { ID = 9, AuthorizationRequest = auth, AuthorizationResponse = new() { AuthorizationControlCode = "CF-1" } }),
        };

        Assert.Equal(casoUso, doc.XPathSelectElement("/ECLAIM/MSH/CASODEUSO")!.Value);
        Assert.Equal(idTransaccion, doc.XPathSelectElement("/ECLAIM/MSH/ID_TRANSACCION")!.Value);
        // Each PR1 becomes ID:SET_ID, joined in document order, so the expected strings also fix
        // the practice order.
        Assert.Equal(practicas, string.Join(",", doc.XPathSelectElements("/ECLAIM/PR1S/PR1").Select(p => p.Element("ID")!.Value + ":" + p.Element("SET_ID")!.Value)));
        // The element must exist even when empty; otherwise the ! would end in a
        // NullReferenceException rather than an assertion failure.
        Assert.Equal(idControlFinanciador, doc.XPathSelectElement("/ECLAIM/ZAU/ID_CONTROL_FINANCIADOR")!.Value);
        Assert.Equal("OS1", doc.XPathSelectElement("/ECLAIM/PID/DATO_COBERTURA/CODIGO")!.Value);
    }

    // A reply that carries no authorization status code is not an authorization.
    [Fact]
    public async Task A_reply_without_status_code_is_not_authorized()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:50733/");
        listener.Start();
        var servidor = Task.Run(() =>
        {
            var ctx = listener.GetContext();
            // The ECLAIM is escaped and placed as text inside ProcessMessageByServiceResult, so
            // the bridge has to unwrap the envelope and parse that text; it carries a status text
            // but no status code.
            var eclaim = "<ECLAIM><ZAU><TEXTO_ESTADO_AUTORIZACION>Sin respuesta</TEXTO_ESTADO_AUTORIZACION></ZAU></ECLAIM>";
            var sobre = "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ProcessMessageByServiceResponse xmlns=\"http://zenmevo.com.ar/webservices/\"><ProcessMessageByServiceResult>"
                + SecurityElement.Escape(eclaim) + "</ProcessMessageByServiceResult></ProcessMessageByServiceResponse></soap:Body></soap:Envelope>";
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(sobre));
            ctx.Response.Close();
        });
        var bridge = new HLServerAuthorizationBridge("http://127.0.0.1:50733/", "HLSERVER");
        var pedido = new Claims.ElegibilityRequest { RequestID = 7, HealthCoverageExternalCode = "OS1", AffiliateNumber = "123", ProviderExternalCode = "PR" };

        var respuesta = await bridge.CheckElegibility("SVC", pedido, bridge.ObtenerXDocumentElegibilidad(pedido));
        // Awaiting the server task brings any listener failure into the test.
        await servidor;

        Assert.False(respuesta.IsAuth);
    }
}
