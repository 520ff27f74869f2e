using Zenmevo.NoPos.Application.Services;
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Turnos;

namespace Zenmevo.NoPos.Tests;

public class ManualAuthorizeTests
{
    /// <summary>
    /// Forced practices stay authorized; cancelled ones and those with no configured service
    /// (Code 0) turn the whole answer down, each with its own code. A practice with no status is
    /// passed on as it came.
    /// </summary>
    [Theory]
    [InlineData("FORZADA", 5, true, "F", 2)]
    [InlineData(null, 5, true, null, 2)]
    [InlineData("CANCELADA", 5, false, "C", 0)]
    [InlineData("FORZADA", 0, false, "M", 0)]
    public void A_practice_decides_its_code_and_the_overall_answer(string? estado, int codigo, bool autorizada, string? codRespuesta, decimal cantidad)
    {
        var services = NoPosHost.CreateAuthorizationServices();
        var request = new AuthorizationRequest
        {
            HealthCoverageIVAID = 3,
            Prestaciones = [new CitaPrestacion { AuthorizationStatus = estado, Cantidad = 2, AuthorizationCode = "AUT-1", Prestacion = new Prestacion { Code = codigo } }],
        };

        var response = services.ManualAuthorize(request);

        Assert.Equal(autorizada, response.IsAuthorized);
        Assert.Equal("AUT-1", response.AuthorizationControlCode);
        Assert.Equal("3", response.CondIVA);
        var practica = Assert.Single(response.AuthorizationPracticesResponse);
        Assert.Equal(codRespuesta, practica.ResponseCode);
        Assert.Equal(cantidad, practica.AuthorizedQuantity);
    }
}
