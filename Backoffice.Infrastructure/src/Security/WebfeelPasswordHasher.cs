using Backoffice.Application.Abstractions.Security;
using Zenmevo.ValdeRix.Services;

namespace Backoffice.Infrastructure.Security;

/// <summary>
/// Reutiliza el algoritmo de hash de <c>SecurityService</c> en lugar de
/// reimplementarlo, para que los hashes generados acá sean verificables
/// por el mismo servicio.
/// </summary>
public sealed class WebfeelPasswordHasher : IWebfeelPasswordHasher
{
    /// <summary>
    /// Both methods delegate to SecurityService so hashes stay interchangeable with that service.
    /// </summary>
    public string Hash(string plaintext) => SecurityService.HashPassword(plaintext);

    public bool Verify(string hash, string plaintext) => SecurityService.VerifyHashedPassword(hash, plaintext);
}
