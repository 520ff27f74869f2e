/*
 * Provides list, read, create, update and delete endpoints for users. The class attribute limits
 * all of them to callers in the SuperAdmin role. Each action delegates to UsuarioService and maps
 * the result through Match. Create, update and delete also pass the actor username from
 * IRequestContext, while the two reads do not.
 */
using Backoffice.API.ApiResponses;
using Backoffice.API.Services;
using Backoffice.Application.Usuarios;
using Backoffice.Domain.Common.Primitives;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ResultExtensions = Backoffice.Domain.Common.Primitives.ResultExtensions;

namespace Backoffice.API.Controllers;

[ApiController]
[Authorize(Roles = "SuperAdmin")]
[Route("usuarios")]
public class UsuariosController : ControllerBase
{
    private readonly UsuarioService _usuarioService;
    private readonly IRequestContext _requestContext;

    public UsuariosController(
        UsuarioService usuarioService,
        IRequestContext requestContext)
    {
        _usuarioService = usuarioService;
        _requestContext = requestContext;
    }

    /// <summary>
    /// texto and activo are optional filters and arrive as null when they are absent. page and
    /// pageSize default to 1 and 20, so GET /usuarios?activo=true asks for page 1 with 20 rows. No
    /// range check is done on them here.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(
        [FromQuery] string? texto,
        [FromQuery] bool? activo,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 20,
        CancellationToken ct = default)
    {
        var result = await _usuarioService.GetAsync(
            texto,
            activo,
            page,
            pageSize,
            ct);

        return result.Match(
            onSuccess: Ok,
            onFailure: ApiResults.Problem);
    }

    /// <summary>
    /// The long route constraint means a non-numeric id such as /usuarios/abc matches no action, so
    /// the request never reaches this method.
    /// </summary>
    [HttpGet("{id:long}")]
    public async Task<IActionResult> GetById(long id, CancellationToken ct)
    {
        var result = await _usuarioService.GetByIdAsync(id, ct);

        return result.Match(
            onSuccess: Ok,
            onFailure: ApiResults.Problem);
    }

    [HttpPost]
    public async Task<IActionResult> Create(
        [FromBody] CrearUsuarioRequest request,
        CancellationToken ct)
    {
        // The whole request object is passed to the service unchanged, together with the actor
        // name from the request context.
        var result = await _usuarioService.CreateAsync(
            request,
            _requestContext.GetActorUsername(),
            ct);

        return result.Match(
            onSuccess: Ok,
            onFailure: ApiResults.Problem);
    }

    [HttpPut("{id:long}")]
    public async Task<IActionResult> Update(
        long id,
        [FromBody] ActualizarUsuarioRequest request,
        CancellationToken ct)
    {
        var result = await _usuarioService.UpdateAsync(
            id,
            request,
            _requestContext.GetActorUsername(),
            ct);

        return result.Match(
            onSuccess: Ok,
            onFailure: ApiResults.Problem);
    }

    [HttpDelete("{id:long}")]
    public async Task<IActionResult> Delete(long id, CancellationToken ct)
    {
        var result = await _usuarioService.DeleteAsync(
            id,
            _requestContext.GetActorUsername(),
            ct);

        // Deletion returns no value, so a success maps to 204 NoContent through a lambda instead
        // of the Ok method group used by the other actions.
        return result.Match(
            onSuccess: () => NoContent(),
            onFailure: ApiResults.Problem);
    }
}
