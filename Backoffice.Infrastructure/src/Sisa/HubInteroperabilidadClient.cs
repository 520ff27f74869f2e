using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Backoffice.Infrastructure.Sisa;

/// <summary>
/// Answer of the hub about a professional in SISA.
/// </summary>
public sealed record ConsultaSisa(bool Encontrado, string? CodProfesionalSisa);

/// <summary>
/// Answer of the hub about a professional in EGES.
/// </summary>
public sealed record ConsultaEges(bool Encontrado, string? IdProfesionalEges);

/// <summary>
/// Typed client of the interoperability hub (HLServerUri), with HTTP Basic authentication. Each
/// query is GET {registro}/profesionales?dni=&amp;matriculaNacional=&amp;matriculaProvincial=
/// answered with JSON. It never throws: any failure (error status, timeout, unreadable body) is
/// logged and gives null, meaning the registry did not answer.
/// </summary>
public sealed class HubInteroperabilidadClient
{
    private readonly HttpClient _httpClient;
    private readonly ILogger<HubInteroperabilidadClient> _logger;

    public HubInteroperabilidadClient(
        HttpClient httpClient,
        IOptions<SisaEgesOptions> options,
        ILogger<HubInteroperabilidadClient> logger)
    {
        var opciones = options.Value;
        httpClient.BaseAddress = new Uri(opciones.HLServerUri.TrimEnd('/') + "/");
        httpClient.Timeout = TimeSpan.FromSeconds(opciones.TimeoutSeconds);
        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
            "Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"{opciones.BasicAuthUser}:{opciones.BasicAuthPassword}")));
        _httpClient = httpClient;
        _logger = logger;
    }

    public Task<ConsultaSisa?> ConsultarSisaAsync(
        string? dni, string? matriculaNacional, string? matriculaProvincial, CancellationToken ct = default)
        => ConsultarAsync<ConsultaSisa>("sisa", dni, matriculaNacional, matriculaProvincial, ct);

    public Task<ConsultaEges?> ConsultarEgesAsync(
        string? dni, string? matriculaNacional, string? matriculaProvincial, CancellationToken ct = default)
        => ConsultarAsync<ConsultaEges>("eges", dni, matriculaNacional, matriculaProvincial, ct);

    private async Task<T?> ConsultarAsync<T>(
        string registro, string? dni, string? matriculaNacional, string? matriculaProvincial, CancellationToken ct)
        where T : class
    {
        var ruta = $"{registro}/profesionales?dni={Uri.EscapeDataString(dni ?? string.Empty)}"
            + $"&matriculaNacional={Uri.EscapeDataString(matriculaNacional ?? string.Empty)}"
            + $"&matriculaProvincial={Uri.EscapeDataString(matriculaProvincial ?? string.Empty)}";
        try
        {
            using var response = await _httpClient.GetAsync(ruta, ct);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning(
                    "Hub de interoperabilidad: {Registro} respondio {Status}; queda sin resultado.",
                    registro, (int)response.StatusCode);
                return null;
            }

            return await response.Content.ReadFromJsonAsync<T>(ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Hub de interoperabilidad: no se pudo consultar {Registro}; queda sin resultado.", registro);
            return null;
        }
    }
}
