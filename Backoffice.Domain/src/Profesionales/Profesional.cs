using Backoffice.Domain.AutoRegistros;

namespace Backoffice.Domain.Profesionales;

/// <summary>
/// Professional as the Backoffice sees it: Webfeel's 403 role with its Person and the nodes of its
/// ConsolidatedXML.
/// </summary>
public sealed class Profesional
{
    /// <summary>
    /// Webfeel EntityID; null until the professional is registered.
    /// </summary>
    public string? EntityId { get; set; }
    public int EntRoleId { get; set; }
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string? Dni { get; set; }
    public string? Cuit { get; set; }
    public string? MatriculaNacionalNro { get; set; }
    public string? MatriculaProvincialNro { get; set; }
    public string? MatriculaTipo { get; set; }
    public string? Email { get; set; }
    public string? Celular { get; set; }
    public string? Sexo { get; set; }
    public DateTime? FechaNacimiento { get; set; }
    public string? ProvinciaId { get; set; }
    public string? Especialidad { get; set; }

    /// <summary>
    /// True while the 403 role is current (DateTo empty or in the future).
    /// </summary>
    public bool Activo { get; set; }

    /// <summary>
    /// One of <see cref="EstadosProfesional"/>.
    /// </summary>
    public string? EstadoProfesional { get; set; }
    public DateTime? FechaSolicitud { get; set; }
    public DateTime? FechaAprobacion { get; set; }

    /// <summary>
    /// MANUAL, REVISADO or AUTOMATICO.
    /// </summary>
    public string? EstadoRegistro { get; set; }
    public string? CodProfesionalSisa { get; set; }
    public string? IdProfesionalEges { get; set; }
    public string? MatriculaNacionalAuxiliar { get; set; }
    public string? MatriculaProvincialAuxiliar { get; set; }

    /// <summary>
    /// Whether a web login (role 998) exists for the professional.
    /// </summary>
    public bool TieneClave { get; set; }

    /// <summary>
    /// New password hash to store on the web login; only set when it changes.
    /// </summary>
    public string? ClaveHash { get; set; }

    /// <summary>
    /// "Apellidos, Nombres", like <see cref="AutoRegistro.NombreCompleto"/>.
    /// </summary>
    public string NombreCompleto => AutoRegistro.NombreCompletoDe(Apellidos, Nombres);

    /// <summary>
    /// "Activo" or "Inactivo", from <see cref="Activo"/>.
    /// </summary>
    public string Estado => Activo ? "Activo" : "Inactivo";
}
