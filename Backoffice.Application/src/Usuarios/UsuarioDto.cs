namespace Backoffice.Application.Usuarios;

/// <summary>
/// Backoffice user as the API shows it; the password hash is never exposed.
/// </summary>
public sealed record UsuarioDto(long Id, string Username, bool Activo, DateTime FechaCreacion, string RoleCode);
