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
    private static readonly HLServerAuthorizationBridge Bridge = new("http://127.0.0.1:1/", "HLSERVER");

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
        Assert.Equal(practicas, string.Join(",", doc.XPathSelectElements("/ECLAIM/PR1S/PR1").Select(p => p.Element("ID")!.Value + ":" + p.Element("SET_ID")!.Value)));
        Assert.Equal(idControlFinanciador, doc.XPathSelectElement("/ECLAIM/ZAU/ID_CONTROL_FINANCIADOR")!.Value);
        Assert.Equal("OS1", doc.XPathSelectElement("/ECLAIM/PID/DATO_COBERTURA/CODIGO")!.Value);
    }
}
