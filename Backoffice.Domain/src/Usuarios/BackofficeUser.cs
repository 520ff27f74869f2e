namespace Backoffice.Domain.Usuarios;

/// <summary>
/// Backoffice login (table BackofficeUsers). RoleCode is read from BackofficeRoles.Code; on insert
/// the role is resolved from it.
/// </summary>
public sealed class BackofficeUser
{
    public long Id { get; set; }
    public string Username { get; set; } = string.Empty;

    /// <summary>
    /// Hash in the ASP.NET Identity format.
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
    public bool Activo { get; set; }
    public DateTime FechaCreacion { get; set; }
    public DateTime? FechaModificacion { get; set; }
    public long RoleId { get; set; }
    public string RoleCode { get; set; } = string.Empty;
}
