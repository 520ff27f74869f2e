namespace Backoffice.Infrastructure.Configuration;

/// <summary>
/// Valores de negocio que el backend aplica al crear usuarios desde el front.
/// El front NO decide estos valores — los resuelve el server.
/// </summary>
public sealed class RegistroOptions
{
    /// <summary>
    /// Both values are nullable, so an absent or partial section still binds without error.
    /// </summary>
    public const string SectionName = "Registro";

    /// <summary>
    /// EntityId de la empresa en dbo.Entity donde se crea persona, usuario y persona_empresa del registro inicial.
    /// </summary>
    public string? EmpresaEntityId { get; set; }

    /// <summary>
    /// RoleId fijo aplicado a la sede creada durante el registro.
    /// </summary>
    public int? SedeEntRoleId { get; set; }
}
