/*
 * Serves the authenticated professionals endpoints under "profesionales": search, read, update,
 * state change and password reset. Each action hands its inputs to ProfesionalService and maps the
 * returned result to a 200 with the value or to a problem response from ApiResults.Problem. The
 * writing actions also pass the caller's username from IRequestContext, so the service knows who
 * made the change.
 */
using Backoffice.API.ApiResponses;
using Backoffice.API.Services;
using Backoffice.Application.Profesionales;
using Backoffice.Domain.Common.Primitives;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Backoffice.API.Controllers;

[ApiController]
[Authorize]
[Route("profesionales")]
public class ProfesionalesController : ControllerBase
{
    private readonly ProfesionalService _profesionalService;
    private readonly IRequestContext _requestContext;

    public ProfesionalesController(ProfesionalService profesionalService, IRequestContext requestContext)
    {
        _profesionalService = profesionalService;
        _requestContext = requestContext;
    }

    /// <summary>
    /// Every filter is optional and forwarded unchanged. When absent, page and pageSize default to
    /// 1 and 50, and any range check on them is left to SearchAsync.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Search(
        [FromQuery] string? texto,
        [FromQuery] string? especialidad,
        [FromQuery] bool? activo,
        [FromQuery] string? dni,
        [FromQuery] string? matricula,
        [FromQuery] string? estadoRegistro,
        [FromQuery] DateTime? fechaRegistro,
        [FromQuery] string? sisa,
        [FromQuery] string? eges,
        [FromQuery] string? estadoProfesional,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken ct = default)
    {
        var result = await _profesionalService.SearchAsync(texto, especialidad, activo, dni, matricula, estadoRegistro, fechaRegistro, sisa, eges, estadoProfesional, page, pageSize, ct);
        return result.Match(Ok, ApiResults.Problem);
    }

    [HttpGet("{id}")]
    public async Task<IActionResult> GetById(string id, CancellationToken ct)
    {
        var result = await _profesionalService.GetByIdAsync(id, ct);
        return result.Match(Ok, ApiResults.Problem);
    }

    [HttpPut("{id}")]
    public async Task<IActionResult> Update(string id, [FromBody] ActualizarProfesionalRequest request, CancellationToken ct)
    {
        // The actor username is read from the injected request context on each call, never from
        // the request body.
        var result = await _profesionalService.UpdateAsync(id, request, _requestContext.GetActorUsername(), ct);
        return result.Match(Ok, ApiResults.Problem);
    }

    [HttpPost("{id}/estado")]
    public async Task<IActionResult> CambiarEstado(string id, [FromBody] CambiarEstadoProfesionalRequest request, CancellationToken ct)
    {
        // Only the Estado field of the body is forwarded, and the professional id comes from the
        // route.
        var result = await _profesionalService.CambiarEstadoAsync(id, request.Estado, _requestContext.GetActorUsername(), ct);
        return result.Match(Ok, ApiResults.Problem);
    }

    [HttpPost("{id}/reset-password")]
    public async Task<IActionResult> ResetPassword(string id, CancellationToken ct)
    {
        var result = await _profesionalService.EnviarResetPasswordAsync(id, _requestContext.GetActorUsername(), ct);
        // The success case carries no value, so it returns 204 No Content instead of Ok.
        return result.Match(() => NoContent(), ApiResults.Problem);
    }
}
