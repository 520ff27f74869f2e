using System.Net;
using System.Net.Http.Json;
using Backoffice.Application.Abstractions.Protocolos;

namespace Backoffice.Infrastructure.Protocolos;

/// <summary>
/// Typed client of the Protocolos API (JSON, camelCase). The base address comes from
/// ProtocolosApi:BaseUrl.
/// </summary>
public sealed class ProtocoloClient : IProtocoloClient
{
    private readonly HttpClient _httpClient;

    public ProtocoloClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// GET protocolos/{numero}. 404, or a protocol without derivante, gives null; any other error
    /// status throws.
    /// </summary>
    public async Task<ProtocoloDerivante?> BuscarPorProtocoloAsync(string numeroProtocolo, CancellationToken ct = default)
    {
        using var response = await _httpClient.GetAsync(Ruta(numeroProtocolo), ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();
        var protocolo = await response.Content.ReadFromJsonAsync<ProtocoloDerivante>(ct);
        return protocolo?.Derivante is null ? null : protocolo;
    }

    /// <summary>
    /// POST protocolos/{numero}/derivante with {"derivanteId": n}; the answer is
    /// {"actualizado": bool, "errorMessage": string?}.
    /// </summary>
    public async Task<ReasignarResultado> ReasignarAsync(string numeroProtocolo, int derivanteId, CancellationToken ct = default)
    {
        using var response = await _httpClient.PostAsJsonAsync($"{Ruta(numeroProtocolo)}/derivante", new { derivanteId }, ct);
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return new ReasignarResultado(false, $"No se encontro el protocolo {numeroProtocolo}.");
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<ReasignarResultado>(ct)
            ?? new ReasignarResultado(false, null);
    }

    private static string Ruta(string numeroProtocolo) => $"protocolos/{Uri.EscapeDataString(numeroProtocolo)}";
}
