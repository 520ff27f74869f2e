/*
 * Issues a signed JWT for a user, valid for TokenLifetimeMinutes from the current UTC time, and
 * returns the token text with its expiry. It is signed with HMAC-SHA256 using the shared secret
 * from settings.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Domain.Usuarios;
using Backoffice.Infrastructure.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace Backoffice.Infrastructure.Security;

public sealed class JwtTokenService : IJwtTokenService
{
    private readonly WebApiSettings _settings;

    public JwtTokenService(WebApiSettings settings)
    {
        _settings = settings;
    }

    public (string Token, DateTime ExpiresUtc) GenerateToken(BackofficeUser user)
    {
        var now = DateTime.UtcNow;
        var expires = now.AddMinutes(_settings.TokenLifetimeMinutes);

        // The user name goes in twice, as unique_name and as ClaimTypes.Name. Each token gets a
        // new random jti. Exactly one role claim is added.
        var claims = new List<Claim>
        {
            new(JwtRegisteredClaimNames.Sub, user.Id.ToString()),
            new(JwtRegisteredClaimNames.UniqueName, user.Username),
            new(ClaimTypes.Name, user.Username),
            new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            new(ClaimTypes.Role, user.RoleCode)
        };

        var creds = new SigningCredentials(
            new SymmetricSecurityKey(Encoding.ASCII.GetBytes(_settings.SymmetricSecurityKeySecret)),
            SecurityAlgorithms.HmacSha256);

        // No issuer or audience is set; the token carries only the claims, the expiry and the
        // signature.
        var token = new JwtSecurityToken(
            claims: claims,
            expires: expires,
            signingCredentials: creds);

        var handler = new JwtSecurityTokenHandler();
        return (handler.WriteToken(token), expires);
    }
}
