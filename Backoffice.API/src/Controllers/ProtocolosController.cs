/*
 * Exposes two POST endpoints under "protocolos", guarded by the class-level Authorize attribute.
 * Each one passes fields from the request body to ProtocoloService and turns the returned result
 * into an HTTP response. Reassignment also forwards the username that IRequestContext gives for
 * the caller.
 */
using Backoffice.API.ApiResponses;
using Backoffice.API.Configuration;
using Backoffice.API.Services;
using Backoffice.Application.Protocolos;
using Backoffice.Domain.Common.Primitives;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ResultExtensions = Backoffice.Domain.Common.Primitives.ResultExtensions;

namespace Backoffice.API.Controllers;

[ApiController]
[Authorize]
[Route("protocolos")]
public class ProtocolosController : ControllerBase
{
    private readonly ProtocoloService _protocoloService;
    private readonly IRequestContext _requestContext;

    public ProtocolosController(
        ProtocoloService protocoloService,
        IRequestContext requestContext)
    {
        _protocoloService = protocoloService;
        _requestContext = requestContext;
    }

    /// <summary>
    /// Lookup uses POST with a JSON body rather than a query string, and only NumeroProtocolo from
    /// that body reaches the service.
    /// </summary>
    [HttpPost("buscar")]
    public async Task<IActionResult> Buscar(
        [FromBody] BuscarProtocoloRequest request,
        CancellationToken ct)
    {
        var result = await _protocoloService.BuscarAsync(
            request.NumeroProtocolo, ct);

        // Match passes a success value to Ok, which returns 200 with that value as the body, and
        // passes a failure to ApiResults.Problem.
        return result.Match(
            onSuccess: Ok,
            onFailure: ApiResults.Problem);
    }

    [HttpPost("reasignar")]
    public async Task<IActionResult> Reasignar(
        [FromBody] ReasignarProtocoloRequest request,
        CancellationToken ct)
    {
        // The acting username comes from the request context, not from the body, so a client
        // cannot name a different actor in the payload.
        var result = await _protocoloService.ReasignarAsync(
            request.NumeroProtocolo,
            request.DerivanteId,
            _requestContext.GetActorUsername(),
            ct);

        return result.Match(
            onSuccess: Ok,
            onFailure: ApiResults.Problem);
    }
}
