/*
 * Authenticates a login request by looking up the user by name, verifying the password against the
 * stored hash, checking the account is active, and then issuing a JWT. The response carries the
 * token with the user's DTO and expiry. Each failure comes back as a Result error rather than an
 * exception.
 */
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.Usuarios;
using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Auth;

public sealed class UserAuthenticator
{
    private readonly IBackofficeUserRepository _userRepository;
    private readonly IPasswordHasher _passwordHasher;
    private readonly IJwtTokenService _jwtTokenService;

    public UserAuthenticator(
        IBackofficeUserRepository userRepository,
        IPasswordHasher passwordHasher,
        IJwtTokenService jwtTokenService)
    {
        _userRepository = userRepository;
        _passwordHasher = passwordHasher;
        _jwtTokenService = jwtTokenService;
    }

    public async Task<Result<LoginResponse>> AuthenticateAsync(LoginRequest request, CancellationToken ct = default)
    {
        // Blank input is rejected before any repository call.
        if (string.IsNullOrWhiteSpace(request.Username) || string.IsNullOrWhiteSpace(request.Password))
        {
            return Result.Failure<LoginResponse>(AuthErrors.CredencialesInvalidas);
        }

        var user = await _userRepository.GetByUsernameAsync(request.Username, ct);
        // An unknown user gets the same error as a wrong password, so the response does not reveal
        // which usernames exist.
        if (user is null)
        {
            return Result.Failure<LoginResponse>(AuthErrors.CredencialesInvalidas);
        }

        var passwordOk = _passwordHasher.Verify(user.PasswordHash, request.Password);
        if (!passwordOk)
        {
            return Result.Failure<LoginResponse>(AuthErrors.CredencialesInvalidas);
        }

        // The active check comes after the password check, so UsuarioInactivo is returned only to
        // callers who gave correct credentials.
        if (!user.Activo)
        {
            return Result.Failure<LoginResponse>(AuthErrors.UsuarioInactivo);
        }

        // The expiry comes from the token service together with the token, so the response reports
        // the token's own expiry.
        var (token, expiresAtUtc) = _jwtTokenService.GenerateToken(user);
        var userDto = new UsuarioDto(user.Id, user.Username, user.Activo, user.FechaCreacion, user.RoleCode);

        return Result.Success(new LoginResponse(token, userDto, expiresAtUtc));
    }
}
