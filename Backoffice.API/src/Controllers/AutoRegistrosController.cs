/*
 * Exposes the auto-registration records over HTTP: listing, fetching by id, creating and reviewing
 * them. Every action hands its inputs to AutoRegistroService and maps the returned Result to an OK
 * response carrying the data or to ApiResults.Problem on failure. The class-level Authorize
 * applies to all actions except Ingesta, which allows anonymous callers and carries the ApiKey
 * attribute instead. The other write actions pass the current username from IRequestContext to the
 * service as the actor.
 */
using Backoffice.API.ApiResponses;
using Backoffice.API.Security;
using Backoffice.Application.AutoRegistros;
using Backoffice.Application.Common;
using Backoffice.Domain.AutoRegistros;
using Backoffice.Domain.Common.Primitives;
using Backoffice.API.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Backoffice.API.Controllers
{
  [ApiController]
  [Authorize]
  [Route("autoregistros")]
  public class AutoRegistrosController : ControllerBase
  {
    private readonly AutoRegistroService _autoRegistroService;
    private readonly IRequestContext _requestContext;

    public AutoRegistrosController(AutoRegistroService autoRegistroService, IRequestContext requestContext)
    {
      _autoRegistroService = autoRegistroService;
      _requestContext = requestContext;
    }

    /// <summary>
    /// Omitted query values fall back to page 1, 20 items and descending order. A null estado,
    /// texto or sortBy is passed to the service unchanged.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(
      [FromQuery] AutoRegistroEstado? estado,
      [FromQuery] string? texto,
      [FromQuery] int page = 1,
      [FromQuery] int pageSize = 20,
      [FromQuery] string? sortBy = null,
      [FromQuery] bool descending = true,
      CancellationToken ct = default)
    {
      Result<PagedResult<AutoRegistroDto>> res = await _autoRegistroService.GetAsync(estado, texto, page, pageSize, sortBy, descending, ct);
      return res.Match(Ok, ApiResults.Problem);
    }

    /// <summary>
    /// The long constraint keeps non-numeric ids from matching this route at all.
    /// </summary>
    [HttpGet("{id:long}")]
    public async Task<IActionResult> GetById(long id, CancellationToken ct)
    {
      Result<AutoRegistroDto> res = await _autoRegistroService.GetByIdAsync(id, ct);
      return res.Match(Ok, ApiResults.Problem);
    }

    [HttpPost("ingesta")]
    [AllowAnonymous]
    [ApiKey]
    public async Task<IActionResult> Ingesta([FromBody] IngestaAutoRegistroRequest request, CancellationToken ct)
    {
      // The caller is anonymous here, so a fixed actor string is passed where the other actions
      // pass a username.
      Result<AutoRegistroDto> res = await _autoRegistroService.IngestaAsync(request, "SISTEMA:INGESTA", ct);
      return res.Match(Ok, ApiResults.Problem);
    }

    /// <summary>
    /// Uses the same request type and service call as Ingesta; only the actor differs, and it may
    /// be null.
    /// </summary>
    [HttpPost("alta")]
    public async Task<IActionResult> Alta([FromBody] IngestaAutoRegistroRequest request, CancellationToken ct)
    {
      string? actor = _requestContext.GetActorUsername();
      Result<AutoRegistroDto> res = await _autoRegistroService.IngestaAsync(request, actor, ct);
      return res.Match(Ok, ApiResults.Problem);
    }

    [HttpPost("{id:long}/aprobar")]
    public async Task<IActionResult> Aprobar(long id, [FromBody] RevisarAutoRegistroRequest? body, CancellationToken ct)
    {
      string? actor = _requestContext.GetActorUsername();
      // The review body is optional, so a missing body sends null observations.
      Result<AutoRegistroDto> res = await _autoRegistroService.AprobarAsync(id, actor, body?.Observaciones, ct);
      return res.Match(Ok, ApiResults.Problem);
    }

    [HttpPost("{id:long}/rechazar")]
    public async Task<IActionResult> Rechazar(long id, [FromBody] RevisarAutoRegistroRequest? body, CancellationToken ct)
    {
      string? actor = _requestContext.GetActorUsername();
      Result<AutoRegistroDto> res = await _autoRegistroService.RechazarAsync(id, actor, body?.Observaciones, ct);
      return res.Match(Ok, ApiResults.Problem);
    }

    [HttpPost("{id:long}/reprocesar")]
    public async Task<IActionResult> Reprocesar(long id, [FromBody] ReprocesarAutoRegistroRequest body, CancellationToken ct)
    {
      string? actor = _requestContext.GetActorUsername();
      Result<AutoRegistroDto> res = await _autoRegistroService.ReprocesarAsync(id, body, actor, ct);
      return res.Match(Ok, ApiResults.Problem);
    }
  }
}
