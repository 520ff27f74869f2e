/*
 * Runs the real program in a test host, with the SQL Server repositories replaced by in-memory
 * stores and mail and the Protocolos client pointed at two loopback listeners started here. The
 * stores and listeners are properties created with the factory, so a test seeds and inspects the
 * same instances the program uses. Cliente issues tokens from the program's own token service.
 * Dispose stops the host before the listeners it was aimed at.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Backoffice.Application.Abstractions.Protocolos;
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Domain.Usuarios;
using Backoffice.Infrastructure.Email;
using Backoffice.Infrastructure.Protocolos;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

namespace Backoffice.API.Tests;

/// <summary>
/// The program with its own pipeline and registrations; only the SQL Server repositories are
/// in-memory, the Protocolos API is a local listener and the mail goes to a local SMTP listener.
/// </summary>
public sealed class BackofficeApp : WebApplicationFactory<Program>
{
    public UsuariosEnMemoria Usuarios { get; } = new();
    public AutoRegistrosEnMemoria AutoRegistros { get; } = new();
    public ProfesionalesEnMemoria Profesionales { get; } = new();
    public AuditoriasEnMemoria Auditorias { get; } = new();
    public SmtpLocal Smtp { get; } = new();
    public ProtocolosLocal Protocolos { get; } = new();

    /// <summary>
    /// ConfigureTestServices runs after the program's own registrations, so these singletons and
    /// this typed client are the ones resolved, and every scope shares the same store instances.
    /// </summary>
    protected override void ConfigureWebHost(IWebHostBuilder builder) =>
        builder.ConfigureTestServices(services =>
        {
            services.AddSingleton<IBackofficeUserRepository>(Usuarios);
            services.AddSingleton<IAutoRegistroRepository>(AutoRegistros);
            services.AddSingleton<IProfesionalRepository>(Profesionales);
            services.AddSingleton<IAuditoriaRepository>(Auditorias);
            services.AddSingleton<IEspecialidadRepository>(new EspecialidadesEnMemoria());
            services.Configure<EmailSenderOptions>(o => o.HostPort = Smtp.Port);
            services.AddHttpClient<IProtocoloClient, ProtocoloClient>(c => c.BaseAddress = Protocolos.Url);
        });

    /// <summary>
    /// A client with the token of user 1 "ana" in the given role, or none.
    /// </summary>
    public HttpClient Cliente(string? rol = "SuperAdmin")
    {
        var cliente = CreateClient();
        // With a null role the client carries no Authorization header, which the role tests use to
        // get 401.
        if (rol is not null)
        {
            // The token is resolved from the program's root provider, so it is signed with the
            // program's own settings.
            var token = Services.GetRequiredService<IJwtTokenService>()
                .GenerateToken(new BackofficeUser { Id = 1, Username = "ana", RoleCode = rol }).Token;
            cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        return cliente;
    }

    protected override void Dispose(bool disposing)
    {
        // The host goes first, so nothing in it is still sending mail or calling the listener when
        // the listeners stop.
        base.Dispose(disposing);
        Smtp.Dispose();
        Protocolos.Dispose();
    }
}

/// <summary>
/// SMTP listener on 127.0.0.1 that accepts every message and keeps each session's transcript.
/// </summary>
public sealed class SmtpLocal : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, which Port reads back once Start has bound the socket.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public ConcurrentQueue<string> Mensajes { get; } = new();
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public SmtpLocal()
    {
        _listener.Start();
        // Each connection gets its own Atender task that is not awaited, so sessions can overlap.
        _ = Task.Run(async () =>
        {
            // Stop ends the loop with an exception.
            while (true)
            {
                _ = Atender(await _listener.AcceptTcpClientAsync());
            }
        });
    }

    private async Task Atender(TcpClient cliente)
    {
        using var _ = cliente;
        var lector = new StreamReader(cliente.GetStream());
        // AutoFlush sends each reply before the next read, or the client would wait for replies
        // still buffered. SMTP lines end in CRLF.
        var escritor = new StreamWriter(cliente.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
        var sesion = new StringBuilder();
        await escritor.WriteLineAsync("220 local");
        // Every command gets a single-line reply, EHLO included. The loop ends at QUIT, which is
        // left out of the transcript, or at end of stream.
        for (var linea = await lector.ReadLineAsync(); linea is not null && !linea.StartsWith("QUIT"); linea = await lector.ReadLineAsync())
        {
            sesion.Append(linea).Append('\n');
            if (linea.StartsWith("DATA"))
            {
                await escritor.WriteLineAsync("354 end with .");
                while ((linea = await lector.ReadLineAsync()) is not null and not ".")
                {
                    sesion.Append(linea).Append('\n');
                }

                // sesion is never cleared, so each queued entry holds the whole session up to the
                // closing dot, MAIL FROM and RCPT TO included.
                Mensajes.Enqueue(sesion.ToString());
            }

            await escritor.WriteLineAsync("250 ok");
        }

        await escritor.WriteLineAsync("221 bye");
    }

    public void Dispose() => _listener.Stop();
}

/// <summary>
/// Local listener with the two routes of the Protocolos API (as stubs/ProtocolosApi serves them):
/// protocol P-1001 with derivante 4501, P-1002 with 4502, P-1003 without one; derivantes 4501-4503.
/// </summary>
public sealed class ProtocolosLocal : IDisposable
{
    private readonly WebApplication _app;

    public Uri Url { get; }

    public ProtocolosLocal()
    {
        // Each derivante gets a derived national license, e.g. 4501 gives DerivanteInfo(4501,
        // "45011", null, "Dr", "D4501").
        var derivantes = new[] { 4501, 4502, 4503 }.ToDictionary(id => id, id => new DerivanteInfo(id, $"{id}1", null, "Dr", $"D{id}"));
        // This dictionary lives as long as the listener, so a reassignment stays visible to later
        // tests in the same fixture.
        var protocolos = new ConcurrentDictionary<string, ProtocoloDerivante>
        {
            ["P-1001"] = new("Juan", "Lopez", "P-1001", "Centro", "Resonancia", derivantes[4501]),
            ["P-1002"] = new("Maria", "Diaz", "P-1002", "Norte", "Tomografia", derivantes[4502]),
            ["P-1003"] = new("Carlos", "Ruiz", "P-1003", "Centro", "Ecografia", null!),
        };

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _app = builder.Build();
        _app.MapGet("/protocolos/{numero}", (string numero) =>
            protocolos.TryGetValue(numero, out var p) ? Results.Ok(p) : Results.NotFound());
        _app.MapPost("/protocolos/{numero}/derivante", (string numero, Reasignacion body) =>
        {
            if (!protocolos.TryGetValue(numero, out var p)) return Results.NotFound();
            // An unknown protocol is 404, but an unknown derivante is a 200 with Actualizado
            // false.
            if (!derivantes.TryGetValue(body.DerivanteId, out var d)) return Results.Ok(new ReasignarResultado(false, "No existe el derivante."));
            protocolos[numero] = p with { Derivante = d };
            return Results.Ok(new ReasignarResultado(true, null));
        });
        // Started synchronously so Url is set before ConfigureWebHost hands it to the HTTP client.
        _app.StartAsync().GetAwaiter().GetResult();
        Url = new Uri(_app.Urls.First() + "/");
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private sealed record Reasignacion(int DerivanteId);
}

internal static class Respuestas
{
    public static async Task<JsonNode> Json(this HttpResponseMessage respuesta) =>
        (await respuesta.Content.ReadFromJsonAsync<JsonNode>())!;
}
