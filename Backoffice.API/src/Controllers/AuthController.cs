/*
 * Handles sign-in and lookup of the signed-in user. Login is open to anonymous callers and passes
 * the request body to UserAuthenticator, while me requires an authenticated caller and loads that
 * user through UsuarioService. Both unwrap the service result with Match and return the value as
 * 200 or a problem response.
 */
using Backoffice.API.ApiResponses;
using Backoffice.API.Services;
using Backoffice.Application.Auth;
using Backoffice.Application.Usuarios;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Backoffice.API.Controllers;

[ApiController]
[Route("auth")]
public class AuthController : ControllerBase
{
    private readonly UserAuthenticator _userAuthenticator;
    private readonly UsuarioService _usuarioService;
    private readonly IRequestContext _requestContext;

    public AuthController(
        UserAuthenticator userAuthenticator,
        UsuarioService usuarioService,
        IRequestContext requestContext)
    {
        _userAuthenticator = userAuthenticator;
        _usuarioService = usuarioService;
        _requestContext = requestContext;
    }

    [HttpPost("login")]
    [AllowAnonymous]
    public async Task<IActionResult> Login(
        [FromBody] LoginRequest request,
        CancellationToken ct)
    {
        var result = await _userAuthenticator.AuthenticateAsync(request, ct);

        return result.Match(
            Ok,
            ApiResults.Problem);
    }

    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> Me(CancellationToken ct)
    {
        // Even with Authorize in place, a null user id from the request context is answered with
        // 401 before any lookup is made.
        var usuarioId = _requestContext.GetUserId();

        if (usuarioId is null)
        {
            return Unauthorized();
        }

        var result = await _usuarioService.GetByIdAsync(usuarioId.Value, ct);

        return result.Match(
            Ok,
            ApiResults.Problem);
    }
}
