namespace Backoffice.Domain.Entities;

/// <summary>
/// User entity named by IUserRepository. That interface has no implementation or caller, so no
/// member of it is read anywhere.
/// </summary>
public sealed class User
{
}
