// Stands in for the Protocolos API that the Backoffice's ProtocoloClient calls (not available here).
// It serves the two routes the client uses, over JSON in camelCase, with the protocols and the
// referring doctors (derivantes, keyed by their EGES id) held in memory:
//   GET  protocolos/{numero}            -> the protocol with its derivante; 404 when unknown
//   POST protocolos/{numero}/derivante  {"derivanteId": n} -> {"actualizado": bool, "errorMessage": string?}
// A reassignment really changes the stored derivante, so a later GET shows the new one.
// Start: dotnet run --project stubs/ProtocolosApi -- --urls http://127.0.0.1:5081
using System.Collections.Concurrent;

var app = WebApplication.Create(args);

var derivantes = new Dictionary<int, Derivante>
{
    [4501] = new(4501, "11111", "5001", "Laura", "Gomez"),
    [4502] = new(4502, "22222", null, "Martin", "Perez"),
    [4503] = new(4503, null, "7007", "Ana", "Fernandez"),
};

var protocolos = new ConcurrentDictionary<string, Protocolo>
{
    ["P-1001"] = new("Juan", "Lopez", "P-1001", "Sede Centro", "Resonancia magnetica de rodilla", derivantes[4501]),
    ["P-1002"] = new("Maria", "Diaz", "P-1002", "Sede Norte", "Tomografia de torax", derivantes[4502]),
    ["P-1003"] = new("Carlos", "Ruiz", "P-1003", "Sede Centro", "Ecografia abdominal", null),
};

app.MapGet("/protocolos/{numero}", (string numero) =>
    protocolos.TryGetValue(numero, out var protocolo) ? Results.Ok(protocolo) : Results.NotFound());

app.MapPost("/protocolos/{numero}/derivante", (string numero, ReasignarRequest request) =>
{
    if (!protocolos.TryGetValue(numero, out var protocolo))
    {
        return Results.NotFound();
    }

    if (!derivantes.TryGetValue(request.DerivanteId, out var derivante))
    {
        return Results.Ok(new ReasignarResponse(false, $"No existe el derivante {request.DerivanteId}."));
    }

    protocolos[numero] = protocolo with { Derivante = derivante };
    return Results.Ok(new ReasignarResponse(true, null));
});

app.Run();

record Derivante(int IdEges, string? MatriculaNacional, string? MatriculaProvincial, string? Nombre, string? Apellido);

record Protocolo(
    string? PacienteNombre,
    string? PacienteApellido,
    string? NumeroProtocolo,
    string? Sede,
    string? DescripcionPracticaPrincipal,
    Derivante? Derivante);

record ReasignarRequest(int DerivanteId);

record ReasignarResponse(bool Actualizado, string? ErrorMessage);
