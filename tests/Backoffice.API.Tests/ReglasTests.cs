/*
 * Checks, through one BackofficeApp shared by the class, how the API maps errors to problem
 * responses, guards ingestion with an API key, limits routes by role, issues tokens, writes the
 * audit export and uses its external clients. The fixture's stores and Protocolos listener keep
 * state across these tests. Tests needing other services derive a separate host with
 * WithWebHostBuilder and dispose it at the end.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Claims;
using Backoffice.API.ApiResponses;
using Backoffice.API.Security;
using Backoffice.Application.Abstractions.Protocolos;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.Auditoria;
using Backoffice.Application.AutoRegistros;
using Backoffice.Domain.AutoRegistros;
using Backoffice.Domain.Common.Primitives;
using Backoffice.Domain.Usuarios;
using Backoffice.Infrastructure.Sisa;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Backoffice.API.Tests;

/// <summary>
/// The rules of Backoffice.API and Backoffice.Infrastructure that the jobs rest on.
/// </summary>
public class ReglasTests : IClassFixture<BackofficeApp>
{
    private readonly BackofficeApp _app;

    public ReglasTests(BackofficeApp app) => _app = app;

    /// <summary>
    /// A new scope per call lets scoped services be resolved outside a request.
    /// </summary>
    private T Servicio<T>() where T : notnull => _app.Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    [Theory]
    [InlineData(ErrorType.Validation, 400)]
    [InlineData(ErrorType.Unauthorized, 401)]
    [InlineData(ErrorType.Forbidden, 403)]
    [InlineData(ErrorType.NotFound, 404)]
    [InlineData(ErrorType.Conflict, 409)]
    [InlineData(ErrorType.Problem, 500)]
    public void Problem_DaElEstadoDelTipoDeErrorYElCodigoComoTitulo(ErrorType tipo, int estado)
    {
        // e.g. Conflict must give 409. The tuple checks the result's status, the ProblemDetails
        // status and the error code as title together.
        var resultado = Assert.IsType<ObjectResult>(ApiResults.Problem(Result.Failure(new Error("X.Codigo", "detalle", tipo))));

        var problema = Assert.IsType<ProblemDetails>(resultado.Value);
        Assert.Equal((estado, estado, "X.Codigo"), (resultado.StatusCode, problema.Status, problema.Title));
    }

    [Theory]
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("otra", HttpStatusCode.Forbidden)]
    public async Task Ingesta_SinLaApiKeyCorrectaNoEntra(string? clave, HttpStatusCode estado)
    {
        var cliente = _app.CreateClient();
        // No header gives 401, a wrong key 403.
        if (clave is not null) cliente.DefaultRequestHeaders.Add(ApiKeyAttribute.HeaderName, clave);

        Assert.Equal(estado, (await cliente.PostAsJsonAsync("/autoregistros/ingesta", new { })).StatusCode);
    }

    [Fact]
    public async Task Ingesta_SinApiKeyConfiguradaEsUnErrorDelServidor()
    {
        // An empty ApiKey is the unconfigured case; the derived host has its own services and is
        // disposed at the end of the test.
        using var sinClave = _app.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.Configure<IngestaOptions>(o => o.ApiKey = "")));
        var cliente = sinClave.CreateClient();
        // A key is sent, so the 500 cannot be the 401 a missing header gives.
        cliente.DefaultRequestHeaders.Add(ApiKeyAttribute.HeaderName, "ingesta-local-api-key-0123456789");

        var respuesta = await cliente.PostAsJsonAsync("/autoregistros/ingesta", new { });

        Assert.Equal(HttpStatusCode.InternalServerError, respuesta.StatusCode);
        Assert.Equal("Ingesta.ApiKeyNoConfigurada", (string?)(await respuesta.Json())["title"]);
    }

    [Theory]
    [InlineData("/usuarios", "Operador", HttpStatusCode.Forbidden)]
    [InlineData("/auditorias", "Operador", HttpStatusCode.Forbidden)]
    [InlineData("/usuarios", null, HttpStatusCode.Unauthorized)]
    public async Task SoloSuperAdminAdministraUsuariosYAuditorias(string ruta, string? rol, HttpStatusCode estado)
    {
        // A null role means no token, hence 401; an Operador token is authenticated but not
        // allowed, hence 403.
        Assert.Equal(estado, (await _app.Cliente(rol).GetAsync(ruta)).StatusCode);
    }

    [Fact]
    public void Token_LlevaIdNombreYRolYVenceSegunLaConfiguracion()
    {
        var (token, vence) = Servicio<IJwtTokenService>().GenerateToken(new BackofficeUser { Id = 7, Username = "bea", RoleCode = "Operador" });

        var jwt = new JwtSecurityTokenHandler().ReadJwtToken(token);
        Assert.Equal("7", jwt.Subject);
        Assert.Equal("bea", jwt.Claims.First(c => c.Type == "unique_name").Value);
        Assert.Equal("Operador", jwt.Claims.Single(c => c.Type == ClaimTypes.Role).Value);
        // vence is computed just before UtcNow is read, so a 480-minute lifetime falls in this
        // range.
        Assert.InRange(vence - DateTime.UtcNow, TimeSpan.FromMinutes(479), TimeSpan.FromMinutes(480));
    }

    [Fact]
    public void ExportarListado_EscribeLasColumnasEnOrdenConLaHoraArgentina()
    {
        // 15:00 UTC on the row; the sheet must show 12:00, the same instant at UTC-3.
        var fila = new AuditoriaExportacionDto(9, new DateTimeOffset(2024, 5, 2, 15, 0, 0, TimeSpan.Zero), "ana", "Usuarios", "Crear", "7", "alta");

        using var libro = new XLWorkbook(new MemoryStream(Servicio<IAuditoriaExcelExporter>().ExportarListado([fila])));

        var hoja = libro.Worksheet("Auditorias");
        Assert.Equal(["Id", "Fecha", "Usuario", "Grupo", "Acción", "Entidad", "Motivo"], hoja.Row(1).Cells(1, 7).Select(c => c.GetString()));
        // Column 2 is skipped here because the date is checked as a DateTime below.
        Assert.Equal(["9", "ana", "Usuarios", "Crear", "7", "alta"], hoja.Row(2).Cells(1, 7).Where(c => c.Address.ColumnNumber != 2).Select(c => c.GetString()));
        Assert.Equal(new DateTime(2024, 5, 2, 12, 0, 0), hoja.Cell(2, 2).GetDateTime());
    }

    [Fact]
    public async Task ProtocoloClient_UnProtocoloDesconocidoOSinDerivanteNoLanza()
    {
        var cliente = Servicio<IProtocoloClient>();

        // P-9 is unknown to the listener, so it answers 404, and P-1003 has no derivante; both
        // must come back as null.
        Assert.Null(await cliente.BuscarPorProtocoloAsync("P-9"));
        Assert.Null(await cliente.BuscarPorProtocoloAsync("P-1003"));
        // A reassignment on an unknown protocol gets a 404 and must give Actualizado false, so no
        // stored protocol changes.
        Assert.False((await cliente.ReasignarAsync("P-9", 4501)).Actualizado);
    }

    /// <summary>
    /// The validator is registered as SisaEgesValidation:Enabled does (the flag is read from the
    /// program's own settings file); the hub either answers 404 or does not listen.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task RealSisaEgesValidator_SinRespuestaDelHubDejaElCasoSinResultado(bool escucha)
    {
        // Starting and stopping a listener on port 0 yields a port nothing listens on, so
        // connections to it are refused.
        var cerrado = new TcpListener(IPAddress.Loopback, 0);
        cerrado.Start();
        cerrado.Stop();
        // When escucha is true the hub is the Protocolos listener, which has no sisa or eges
        // routes and answers 404.
        var hub = escucha ? _app.Protocolos.Url.ToString() : $"http://127.0.0.1:{((IPEndPoint)cerrado.LocalEndpoint).Port}/";
        using var conHub = _app.WithWebHostBuilder(b => b.ConfigureTestServices(s =>
        {
            // These registrations come after the program's, so the real validator and its hub
            // client are resolved whatever the settings flag says.
            s.Configure<SisaEgesOptions>(o => o.HLServerUri = hub);
            s.AddHttpClient<HubInteroperabilidadClient>();
            s.AddScoped<ISisaEgesValidator, RealSisaEgesValidator>();
        }));

        var validador = conHub.Services.CreateScope().ServiceProvider.GetRequiredService<ISisaEgesValidator>();

        Assert.IsType<RealSisaEgesValidator>(validador);
        // Neither a 404 nor a refused connection may throw; the validator must return null,
        // leaving the case without a result.
        Assert.Null(await validador.ValidarAsync(new AutoRegistro { Dni = "20111222", MatriculaNacionalNro = "11111" }));
    }
}
