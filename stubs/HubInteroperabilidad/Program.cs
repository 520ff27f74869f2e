// Stands in for the SISA/EGES interoperability hub (HLServer) that the Backoffice's
// HubInteroperabilidadClient calls (not available here). It serves the two routes the client uses,
// behind HTTP Basic authentication, answering JSON in camelCase from registries held in memory:
//   GET sisa/profesionales?dni=&matriculaNacional=&matriculaProvincial=
//       -> {"encontrado", "codProfesionalSisa"}
//   GET eges/profesionales?dni=&matriculaNacional=&matriculaProvincial=
//       -> {"encontrado", "idProfesionalEges"}
// A professional is found when the DNI matches and, if any license number is sent, at least one of
// them matches the one the registry holds. Not found is an answer too ("encontrado": false); wrong or
// missing credentials give 401.
// The credentials are the settings BasicAuthUser and BasicAuthPassword (the same values as
// SisaEgesValidation in the Backoffice's appsettings.json unless given, e.g. --BasicAuthUser=...).
// Start: dotnet run --project stubs/HubInteroperabilidad -- --urls http://127.0.0.1:5082
using System.Text;

var app = WebApplication.Create(args);

var usuario = app.Configuration["BasicAuthUser"] ?? "hub_local";
var clave = app.Configuration["BasicAuthPassword"] ?? "hub_local_password";
var credencialEsperada = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"{usuario}:{clave}"));

var sisa = new List<RegistroSisa>
{
    new("20111222", "11111", "5001", "80010001"),
    new("27333444", "22222", null, "80010002"),
    new("25777888", "33330", null, "80010003"),
};

var eges = new List<RegistroEges>
{
    new("20111222", "11111", "5001", "4501"),
    new("30555666", null, "7007", "4503"),
    new("25777888", "33330", null, "4504"),
};

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != credencialEsperada)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = "Basic realm=\"HLServer\"";
        return;
    }

    await next();
});

app.MapGet("/sisa/profesionales", (string? dni, string? matriculaNacional, string? matriculaProvincial) =>
{
    var registro = sisa.FirstOrDefault(r => Coincide(r.Dni, r.MatriculaNacional, r.MatriculaProvincial, dni, matriculaNacional, matriculaProvincial));
    return registro is null
        ? new ConsultaSisa(false, null)
        : new ConsultaSisa(true, registro.CodProfesionalSisa);
});

app.MapGet("/eges/profesionales", (string? dni, string? matriculaNacional, string? matriculaProvincial) =>
{
    var registro = eges.FirstOrDefault(r => Coincide(r.Dni, r.MatriculaNacional, r.MatriculaProvincial, dni, matriculaNacional, matriculaProvincial));
    return registro is null
        ? new ConsultaEges(false, null)
        : new ConsultaEges(true, registro.IdProfesionalEges);
});

app.Run();

static bool Coincide(
    string dniRegistro, string? nacionalRegistro, string? provincialRegistro,
    string? dni, string? matriculaNacional, string? matriculaProvincial)
{
    if (string.IsNullOrWhiteSpace(dni) || dniRegistro != dni.Trim())
    {
        return false;
    }

    var conNacional = !string.IsNullOrWhiteSpace(matriculaNacional);
    var conProvincial = !string.IsNullOrWhiteSpace(matriculaProvincial);
    if (!conNacional && !conProvincial)
    {
        return true;
    }

    return (conNacional && nacionalRegistro == matriculaNacional!.Trim())
        || (conProvincial && provincialRegistro == matriculaProvincial!.Trim());
}

record RegistroSisa(string Dni, string? MatriculaNacional, string? MatriculaProvincial, string CodProfesionalSisa);

record RegistroEges(string Dni, string? MatriculaNacional, string? MatriculaProvincial, string IdProfesionalEges);

record ConsultaSisa(bool Encontrado, string? CodProfesionalSisa);

record ConsultaEges(bool Encontrado, string? IdProfesionalEges);
