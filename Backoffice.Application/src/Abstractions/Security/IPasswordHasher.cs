namespace Backoffice.Application.Abstractions.Security;

/// <summary>
/// Hashes the Backoffice users' passwords (BackofficeUsers.PasswordHash).
/// </summary>
public interface IPasswordHasher
{
    string Hash(string password);

    bool Verify(string hashedPassword, string providedPassword);
}
