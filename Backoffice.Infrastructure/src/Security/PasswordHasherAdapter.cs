/*
 * Adapts ASP.NET Core Identity's PasswordHasher to the application interface. It passes one shared
 * empty user, since the hash and verify calls here depend only on the strings.
 */
using Backoffice.Application.Abstractions.Security;
using Backoffice.Domain.Usuarios;
using Microsoft.AspNetCore.Identity;

namespace Backoffice.Infrastructure.Security;

public sealed class PasswordHasherAdapter : IPasswordHasher
{
    private static readonly BackofficeUser _dummy = new();
    private readonly PasswordHasher<BackofficeUser> _inner = new PasswordHasher<BackofficeUser>();

    public string Hash(string password)
        => _inner.HashPassword(_dummy, password);

    public bool Verify(string hashedPassword, string providedPassword)
    {
        var result = _inner.VerifyHashedPassword(_dummy, hashedPassword, providedPassword);
        // A hash that matches but needs rehashing still counts as a match; the rehash signal is
        // not passed on.
        return result is PasswordVerificationResult.Success
            or PasswordVerificationResult.SuccessRehashNeeded;
    }
}
