namespace Backoffice.Domain.AutoRegistros;

/// <summary>
/// Self-registration request of a professional (table AutoRegistros).
/// </summary>
public sealed class AutoRegistro
{
    public long Id { get; set; }
    public string Nombres { get; set; } = string.Empty;
    public string Apellidos { get; set; } = string.Empty;
    public string? Dni { get; set; }
    public string? Cuit { get; set; }
    public string? MatriculaNacionalNro { get; set; }
    public string? MatriculaProvincialNro { get; set; }

    /// <summary>
    /// Correction entered on reprocessing when the registry knows the license under another
    /// number; it takes the place of MatriculaNacionalNro in the registry checks.
    /// </summary>
    public string? MatriculaNacionalAuxiliar { get; set; }

    /// <summary>
    /// Same as MatriculaNacionalAuxiliar, for the provincial license.
    /// </summary>
    public string? MatriculaProvincialAuxiliar { get; set; }
    public string? MatriculaTipo { get; set; }
    public string? IdProfesionalEges { get; set; }
    public string? CodProfesionalSisa { get; set; }
    public string? ClaveHash { get; set; }
    public string? Email { get; set; }
    public string? Celular { get; set; }
    public string? Sexo { get; set; }
    public DateTime? FechaNacimiento { get; set; }
    public string? ProvinciaId { get; set; }
    public string? Especialidad { get; set; }
    public bool SisaOk { get; set; }
    public bool EgesOk { get; set; }
    public AutoRegistroEstado Estado { get; set; }
    public DateTime FechaSolicitud { get; set; }
    public DateTime? FechaRevision { get; set; }
    public string? RevisadoPor { get; set; }
    public string? Observaciones { get; set; }

    /// <summary>
    /// "Apellidos, Nombres", the order the listings sort by.
    /// </summary>
    public string NombreCompleto => NombreCompletoDe(Apellidos, Nombres);

    /// <summary>
    /// The national license number the registries are asked about: the auxiliary one when
    /// present, else the declared one.
    /// </summary>
    public string? MatriculaNacionalEfectiva =>
        string.IsNullOrWhiteSpace(MatriculaNacionalAuxiliar) ? MatriculaNacionalNro : MatriculaNacionalAuxiliar;

    public string? MatriculaProvincialEfectiva =>
        string.IsNullOrWhiteSpace(MatriculaProvincialAuxiliar) ? MatriculaProvincialNro : MatriculaProvincialAuxiliar;

    internal static string NombreCompletoDe(string? apellidos, string? nombres) =>
        string.Join(", ", new[] { apellidos?.Trim(), nombres?.Trim() }.Where(parte => !string.IsNullOrEmpty(parte)));
}
