/*
 * Issues a JWT for a backoffice user, returned with its UTC expiry.
 */
using Backoffice.Domain.Usuarios;

namespace Backoffice.Application.Abstractions.Security;

public interface IJwtTokenService
{
    (string Token, DateTime ExpiresUtc) GenerateToken(BackofficeUser user);
}
