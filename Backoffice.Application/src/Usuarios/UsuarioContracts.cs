namespace Backoffice.Application.Usuarios;

/// <summary>
/// RoleCode is a BackofficeRoles.Code, e.g. SuperAdmin.
/// </summary>
public sealed record CrearUsuarioRequest(string Username, string Password, string RoleCode, bool Activo = true);

/// <summary>
/// Username and role cannot change. A blank Password keeps the current one.
/// </summary>
public sealed record ActualizarUsuarioRequest(string? Password, bool Activo);
