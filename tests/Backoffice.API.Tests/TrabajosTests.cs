/*
 * Drives the API through HTTP against the shared BackofficeApp host, with one test per route
 * group: login and token use, user maintenance, audit listing and Excel exports, self-registration
 * intake and review, professionals, protocols, health and the Swagger document. Each test sends
 * requests through a client. It then checks the JSON or workbook it gets back, and the side
 * effects left in the fixture's in-memory stores, audit list and captured SMTP sessions. xUnit
 * builds one fixture for the class but a new class instance per test. So the constructor reseeds
 * the user and the professional before every test, while audit entries, self-registrations and
 * mails keep piling up. That is why assertions pick the last matching entry by entity id.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Http.Headers;
using System.Text;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.Auditoria;
using Backoffice.Application.Protocolos;
using Backoffice.Domain.AutoRegistros;
using Backoffice.Domain.Profesionales;
using Backoffice.Domain.Usuarios;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;

namespace Backoffice.API.Tests;

/// <summary>
/// One test per job of the program, each through its HTTP route.
/// </summary>
public class TrabajosTests : IClassFixture<BackofficeApp>
{
    /// <summary>
    /// Value sent in the X-Api-Key header by the intake test, which expects the host to accept it
    /// and to record the registration under the system username rather than a user's.
    /// </summary>
    private const string ApiKey = "ingesta-local-api-key-0123456789";
    private readonly BackofficeApp _app;
    /// <summary>
    /// Client from the fixture's Cliente(). The audit assertions expect requests made through it to
    /// be recorded under the seeded user's username.
    /// </summary>
    private readonly HttpClient _cliente;

    public TrabajosTests(BackofficeApp app)
    {
        _app = app;
        _cliente = app.Cliente();
        // Reseeded on every test with a hash from the host's own IPasswordHasher, so the login
        // route can verify the plain password the tests send.
        _app.Usuarios.Items[1] = new BackofficeUser
        {
            Id = 1, Username = "ana", Activo = true, RoleCode = "SuperAdmin",
            PasswordHash = app.Services.GetRequiredService<IPasswordHasher>().Hash("Clave.1234")
        };
        // Reseeded on every test as well, so the rename and the deactivation done by other tests
        // never carry over and each test starts from the same active record.
        _app.Profesionales.Items["P1"] = new Profesional
        {
            EntityId = "P1", Nombres = "Eva", Apellidos = "Sosa", Dni = "20111222", Email = "eva@x.com", Activo = true, TieneClave = true
        };
    }

    /// <summary>
    /// Posts the credentials from a fresh client, so no header set on _cliente takes part. Callers
    /// read either the status or the token from the returned response.
    /// </summary>
    private Task<HttpResponseMessage> Login(string clave) =>
        _app.CreateClient().PostAsJsonAsync("/auth/login", new { username = "ana", password = clave });

    /// <summary>
    /// Anonymous JSON body for the intake and manual-entry routes. Only the given name and the
    /// national matricula vary, and the email is the lower-cased name at a fixed domain, so Correo
    /// can later find the mail sent to it.
    /// </summary>
    private static object Ingesta(string nombre, string matricula) => new
    {
        nombres = nombre, apellidos = "Paz", dni = "30111222", matriculaNacionalNro = matricula,
        clave = "Clave$egura1", email = $"{nombre.ToLowerInvariant()}@x.com", sexo = "F"
    };

    /// <summary>
    /// Inserts a pending self-registration straight into the fixture's repository, bypassing the
    /// API, and returns its id. Blocking on .Result keeps the helper synchronous. EgesOk defaults
    /// to false, and the approval test passes true.
    /// </summary>
    private long AutoRegistro(string nombre, string matricula, bool egesOk = false)
    {
        var item = new AutoRegistro
        {
            Nombres = nombre, Apellidos = "Paz", Dni = "1", MatriculaNacionalNro = matricula, Email = $"{nombre.ToLowerInvariant()}@x.com",
            Estado = AutoRegistroEstado.Pendiente, EgesOk = egesOk, FechaSolicitud = DateTime.UtcNow
        };
        return _app.AutoRegistros.InsertAsync(item).Result;
    }

    /// <summary>
    /// The mail's text, its body decoded when the sender wrote it in base64.
    /// </summary>
    private string Correo(string destinatario)
    {
        // Takes the latest captured SMTP session addressed to that recipient. Last throws when
        // none was sent, which fails the calling test.
        var sesion = _app.Smtp.Mensajes.Last(m => m.Contains($"RCPT TO:<{destinatario}>"));
        // Splits only once, at the first blank line, into the header block and the rest of the
        // message.
        var partes = sesion.Split("\n\n", 2);
        // When the headers announce base64, the wrapped body lines are joined before decoding. The
        // result keeps the headers, so assertions on Subject still match. Otherwise the raw
        // session text is searched as it is.
        return partes[0].Contains("Content-Transfer-Encoding: base64")
            ? partes[0] + Encoding.UTF8.GetString(Convert.FromBase64String(partes[1].Replace("\n", "")))
            : sesion;
    }

    [Fact]
    public async Task Login_EntregaUnTokenSoloConLaClaveCorrecta()
    {
        // The first await gets the response and the second its parsed JSON body.
        var ok = await (await Login("Clave.1234")).Json();

        Assert.NotEmpty((string)ok["token"]!);
        Assert.Equal("ana", (string?)ok["user"]!["username"]);
        // A wrong password must give 401 instead of a token.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login("otra")).StatusCode);
    }

    [Fact]
    public async Task Me_DevuelveElUsuarioDelToken()
    {
        var cliente = _app.CreateClient();
        // Logs in for a token and sets it as a Bearer header on a client of its own, so /auth/me
        // has only the token to identify the caller.
        cliente.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)(await (await Login("Clave.1234")).Json())["token"]!);

        var me = await (await cliente.GetAsync("/auth/me")).Json();

        // Id 1 and the role are the values the constructor seeds.
        Assert.Equal((1L, "SuperAdmin"), ((long)me["id"]!, (string?)me["roleCode"]));
    }

    [Fact]
    public async Task Usuarios_AltaConsultaModificacionYBajaQuedanAuditadas()
    {
        // Creates the user and reads its new id from the response. The steps that follow reuse
        // that id, so they run in a fixed order: list, deactivate, read, delete.
        var id = (long)(await (await _cliente.PostAsJsonAsync("/usuarios", new { username = "bea", password = "Clave.5678", roleCode = "Operador" })).Json())["id"]!;
        var lista = await (await _cliente.GetAsync("/usuarios?texto=bea")).Json();
        await _cliente.PutAsJsonAsync($"/usuarios/{id}", new { activo = false });
        var leido = await (await _cliente.GetAsync($"/usuarios/{id}")).Json();
        var baja = await _cliente.DeleteAsync($"/usuarios/{id}");

        // The text filter must return the new user as the first item.
        Assert.Equal(id, (long)lista["items"]![0]!["id"]!);
        Assert.Equal(("bea", false), ((string?)leido["username"], (bool)leido["activo"]!));
        Assert.Equal(HttpStatusCode.NoContent, baja.StatusCode);
        // After the 204, the same id must read as 404.
        Assert.Equal(HttpStatusCode.NotFound, (await _cliente.GetAsync($"/usuarios/{id}")).StatusCode);
        // Assert.Equal on a sequence also checks count and order: exactly three audit entries for
        // that id by the seeded user, with create before modify before delete.
        Assert.Equal(["Crear", "Modificar", "Eliminar"], _app.Auditorias.Cambios.Where(c => (c.Grupo, c.EntidadId, c.Username) == ("Usuarios", $"{id}", "ana")).Select(c => c.Accion));
    }

    [Fact]
    public async Task Auditorias_PasaLosFiltrosYPagina()
    {
        // Every filter and both paging values are sent at once, so each can be checked on both
        // sides of the route.
        var pagina = await (await _cliente.GetAsync("/auditorias?fechaDesde=2024-05-01&grupo=Usuarios&entidadId=7&page=2&pageSize=10")).Json();

        Assert.Equal((2, 10), ((int)pagina["page"]!, (int)pagina["pageSize"]!));
        // Filtros holds what the host's audit store received, which shows that the date, group and
        // entity id reached it parsed, not only echoed in the page.
        var filtros = _app.Auditorias.Filtros!;
        Assert.Equal((new DateOnly(2024, 5, 1), "Usuarios", "7"), (filtros.FechaDesde, filtros.Grupo, filtros.EntidadId));
    }

    [Fact]
    public async Task AuditoriasExcel_ExportaHastaElLimiteDeFilas()
    {
        // FilasExportacion sets the export size the route sees. With 2, the sheet must have 3 used
        // rows, one more than the count. With 30001, the route must refuse with 422 and the error
        // code as the title.
        _app.Auditorias.FilasExportacion = 2;
        var xlsx = await _cliente.GetAsync("/auditorias/excel?grupo=Usuarios");
        _app.Auditorias.FilasExportacion = 30001;
        var excedido = await _cliente.GetAsync("/auditorias/excel");

        Assert.Equal("auditorias.xlsx", xlsx.Content.Headers.ContentDisposition!.FileName);
        using var libro = new XLWorkbook(await xlsx.Content.ReadAsStreamAsync());
        Assert.Equal(3, libro.Worksheet("Auditorias").RowsUsed().Count());
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "Auditoria.LimiteExportacionExcedido"),
            (excedido.StatusCode, (string?)(await excedido.Json())["title"]));
    }

    [Fact]
    public async Task AuditoriaExcel_ExportaLosEstadosAntesYDespues()
    {
        // Builds protocol DTOs that differ only in the referrer's id, so the before and after
        // states differ in a single field.
        ProtocoloDerivanteDto Protocolo(int derivante) => new("Juan", "Lopez", "P-1", "Centro", "Eco", new(derivante, "1", null, "Dr", "D"));
        _app.Auditorias.Cambios.Add(new AuditoriaCambio("ana", "Protocolos", "AsignarProtocolo", "P-1",
            AuditoriaEstadoFactory.Crear(Protocolo(4502)), AuditoriaEstadoFactory.Crear(Protocolo(4503))));
        // The change was appended last, so its one-based position in the list is the id the route
        // is asked for.
        var id = _app.Auditorias.Cambios.Count;

        var xlsx = await _cliente.GetAsync($"/auditorias/{id}/excel");

        Assert.Equal($"auditoria-{id}.xlsx", xlsx.Content.Headers.ContentDisposition!.FileName);
        using var libro = new XLWorkbook(await xlsx.Content.ReadAsStreamAsync());
        // Maps each row of the Estados sheet by its first cell, the property path, to the pair
        // made of its second and third cells, the before and after values.
        var filas = libro.Worksheet("Estados").RowsUsed().ToDictionary(f => f.Cell(1).GetString(), f => (f.Cell(2).GetString(), f.Cell(3).GetString()));
        Assert.Equal(("4502", "4503"), filas["Derivante.IdEges"]);
        // A null property must still get a row, with both values empty.
        Assert.Equal(("", ""), filas["Derivante.MatriculaProvincial"]);
        // An id without an entry must give 404 rather than an empty workbook.
        Assert.Equal(HttpStatusCode.NotFound, (await _cliente.GetAsync("/auditorias/999/excel")).StatusCode);
    }

    [Fact]
    public async Task Ingesta_ConApiKeyRegistraYAvisaPorMail()
    {
        var cliente = _app.CreateClient();
        // Only the API key identifies this caller, and no Bearer token is set.
        cliente.DefaultRequestHeaders.Add("X-Api-Key", ApiKey);

        var registro = await (await cliente.PostAsJsonAsync("/autoregistros/ingesta", Ingesta("Ines", "0000"))).Json();

        // The assertions expect this registration to be approved on arrival.
        Assert.Equal("Aprobado", (string?)registro["estado"]);
        // Approval on intake must also create a professional marked AUTOMATICO, unlike the
        // REVISADO one from manual approval.
        Assert.Contains(_app.Profesionales.Items.Values, p => p.Email == "ines@x.com" && p.EstadoRegistro == "AUTOMATICO");
        Assert.Contains("Subject: Registro aprobado", Correo("ines@x.com"));
        // Audit entries accumulate across tests, so the last one for this registration id is
        // checked. It must carry the system username.
        Assert.Equal("SISTEMA:INGESTA", _app.Auditorias.Cambios.Last(c => (c.Grupo, c.EntidadId) == ("Autoregistros", $"{registro["id"]}")).Username);
    }

    [Fact]
    public async Task Alta_QuedaPendienteAutoriaDelUsuario()
    {
        // Sent through the logged-in client instead of the API key.
        var registro = await (await _cliente.PostAsJsonAsync("/autoregistros/alta", Ingesta("Olga", "1111"))).Json();

        Assert.Equal("Pendiente", (string?)registro["estado"]);
        // Here the audit username is the seeded user's, which is the difference from intake.
        Assert.Equal("ana", _app.Auditorias.Cambios.Last(c => (c.Grupo, c.EntidadId) == ("Autoregistros", $"{registro["id"]}")).Username);
        Assert.Contains("Subject: Solicitud de registro recibida", Correo("olga@x.com"));
    }

    [Fact]
    public async Task AutoRegistros_ListaYConsulta()
    {
        // Seeded directly in the store, so the list and detail routes are read without going
        // through creation.
        var id = AutoRegistro("Ema", "5");

        var lista = await (await _cliente.GetAsync("/autoregistros?estado=Pendiente")).Json();
        var uno = await (await _cliente.GetAsync($"/autoregistros/{id}")).Json();

        Assert.Contains(lista["items"]!.AsArray(), a => (long)a!["id"]! == id);
        // nombreCompleto is the surname, a comma, then the given name.
        Assert.Equal("Paz, Ema", (string?)uno["nombreCompleto"]);
    }

    [Fact]
    public async Task Aprobar_RegistraElProfesional()
    {
        // egesOk set to true, as the approval below requires.
        var id = AutoRegistro("Lia", "5", egesOk: true);

        var registro = await (await _cliente.PostAsJsonAsync($"/autoregistros/{id}/aprobar", new { observaciones = "ok" })).Json();

        // The reviewer is the logged-in user.
        Assert.Equal(("Aprobado", "ana"), ((string?)registro["estado"], (string?)registro["revisadoPor"]));
        // Manual approval marks the new professional REVISADO.
        Assert.Contains(_app.Profesionales.Items.Values, p => p.Nombres == "Lia" && p.EstadoRegistro == "REVISADO");
    }

    [Fact]
    public async Task Rechazar_CierraElCasoYAvisaElMotivo()
    {
        var id = AutoRegistro("Rut", "5");

        // The observations text must reappear as the reason in the rejection mail.
        var registro = await (await _cliente.PostAsJsonAsync($"/autoregistros/{id}/rechazar", new { observaciones = "matricula vencida" })).Json();

        Assert.Equal("Rechazado", (string?)registro["estado"]);
        Assert.Contains("Motivo: matricula vencida", Correo("rut@x.com"));
    }

    [Fact]
    public async Task Reprocesar_ConLaMatriculaCorregidaApruebaElCaso()
    {
        // Stored with matricula 9999. The request then replaces it with 0000, and the assertions
        // expect the case approved with the new value.
        var id = AutoRegistro("Sol", "9999");

        var registro = await (await _cliente.PostAsJsonAsync($"/autoregistros/{id}/reprocesar", new { matriculaNacionalNro = "0000" })).Json();

        Assert.Equal(("Aprobado", "0000"), ((string?)registro["estado"], (string?)registro["matriculaNacionalNro"]));
    }

    [Fact]
    public async Task Especialidades_ListaElCatalogo()
    {
        var lista = await (await _cliente.GetAsync("/especialidades")).Json();

        // The first catalog entry in the host's data must be id 12, Cardiologia.
        Assert.Equal(("12", "Cardiologia"), ((string?)lista[0]!["id"], (string?)lista[0]!["descripcion"]));
    }

    [Fact]
    public async Task Profesionales_BuscaYConsulta()
    {
        var lista = await (await _cliente.GetAsync("/profesionales?texto=Sosa")).Json();
        var uno = await (await _cliente.GetAsync("/profesionales/P1")).Json();

        Assert.Equal("P1", (string?)lista["items"]![0]!["id"]);
        Assert.Equal("Sosa, Eva", (string?)uno["nombreCompleto"]);
    }

    [Fact]
    public async Task Profesional_SeModificaYQuedaAuditado()
    {
        // The body carries every editable field, and only the given name differs from the seed.
        var profesional = await (await _cliente.PutAsJsonAsync("/profesionales/P1",
            new { nombres = "Eva Maria", apellidos = "Sosa", dni = "20111222", cuit = "", matriculaNacionalNro = "5", matriculaProvincialNro = "", email = "eva@x.com" })).Json();

        Assert.Equal("Sosa, Eva Maria", (string?)profesional["nombreCompleto"]);
        // The audit entry for the change must hold the new name in its final state.
        Assert.Contains(_app.Auditorias.Cambios, c => (c.EntidadId, c.Accion, c.Username) == ("P1", "Modificar", "ana") && c.EstadoFinal.Contains("Eva Maria"));
    }

    [Fact]
    public async Task Estado_DesactivaAlProfesionalYQuedaAuditado()
    {
        // The requested state is sent lower-case and padded. The response must show it trimmed and
        // upper-cased, with activo following it.
        var profesional = await (await _cliente.PostAsJsonAsync("/profesionales/P1/estado", new { estado = " inactivo " })).Json();

        Assert.Equal(("INACTIVO", false), ((string?)profesional["estadoProfesional"], (bool)profesional["activo"]!));
        // Moving to INACTIVO is audited as Desactivar.
        Assert.Contains(_app.Auditorias.Cambios, c => (c.EntidadId, c.Accion) == ("P1", "Desactivar"));
    }

    [Fact]
    public async Task ResetPassword_MandaElEnlaceConElToken()
    {
        // POST with no body, which must answer 204 with no content.
        var respuesta = await _cliente.PostAsync("/profesionales/P1/reset-password", null);

        Assert.Equal(HttpStatusCode.NoContent, respuesta.StatusCode);
        // The mail must contain the reset link with the token URL-encoded in its query.
        Assert.Contains("http://127.0.0.1:4200/restablecer-clave?t=tok%2Ben%2F%3D", Correo("eva@x.com"));
    }

    [Fact]
    public async Task Protocolos_BuscaElDerivante()
    {
        // The referrer's idEges comes from the host's protocol data for this number.
        var protocolo = await (await _cliente.PostAsJsonAsync("/protocolos/buscar", new { numeroProtocolo = "P-1001" })).Json();

        Assert.Equal(("Juan", 4501), ((string?)protocolo["pacienteNombre"], (int)protocolo["derivante"]!["idEges"]!));
    }

    [Fact]
    public async Task Protocolos_ReasignaYAuditaAntesYDespues()
    {
        // Reassigns the protocol and then reads it back, so the change is checked in the store and
        // not only in the reply.
        var respuesta = await (await _cliente.PostAsJsonAsync("/protocolos/reasignar", new { numeroProtocolo = "P-1002", derivanteId = 4503 })).Json();
        var protocolo = await (await _cliente.PostAsJsonAsync("/protocolos/buscar", new { numeroProtocolo = "P-1002" })).Json();

        Assert.True((bool)respuesta["actualizado"]!);
        Assert.Equal(4503, (int)protocolo["derivante"]!["idEges"]!);
        var cambio = _app.Auditorias.Cambios.Last(c => c.EntidadId == "P-1002");
        // States are stored as XML, so the before and after ids are matched as element text.
        Assert.Equal(("AsignarProtocolo", true, true), (cambio.Accion, cambio.EstadoInicial.Contains("<IdEges>4502<"), cambio.EstadoFinal.Contains("<IdEges>4503<")));
    }

    [Fact]
    public async Task Health_SinBaseDeDatosEsUnhealthy()
    {
        // The test host has no database, so the health check must answer 503 with status
        // Unhealthy.
        var respuesta = await _app.CreateClient().GetAsync("/health");

        Assert.Equal(HttpStatusCode.ServiceUnavailable, respuesta.StatusCode);
        Assert.Equal("Unhealthy", (string?)(await respuesta.Json())["status"]);
    }

    [Fact]
    public async Task Swagger_PublicaLaUiYLosDosEsquemas()
    {
        var cliente = _app.CreateClient();

        // No authentication is set, so both the UI page and the JSON document must be reachable
        // without it.
        var ui = await cliente.GetAsync("/swagger");
        var documento = await (await cliente.GetAsync("/swagger/v1/swagger.json")).Json();

        Assert.Contains("swagger-ui", await ui.Content.ReadAsStringAsync());
        var esquemas = documento["components"]!["securitySchemes"]!.AsObject();
        // Bearer must be declared as an http scheme and X-Api-Key as an apiKey scheme.
        Assert.Equal(("http", "apiKey"), ((string?)esquemas["Bearer"]!["type"], (string?)esquemas["X-Api-Key"]!["type"]));
    }
}
