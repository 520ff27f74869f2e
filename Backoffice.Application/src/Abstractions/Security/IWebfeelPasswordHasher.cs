namespace Backoffice.Application.Abstractions.Security;

/// <summary>
/// Hashes the professionals' passwords with Webfeel's algorithm, so the hash can be stored on
/// their web login (role 998) and checked by Webfeel.
/// </summary>
public interface IWebfeelPasswordHasher
{
    string Hash(string plaintext);
}
