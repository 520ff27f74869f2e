namespace Backoffice.Domain.Profesionales;

/// <summary>
/// Operational states of a professional, stored in the EstadoProfesional node of the 403 role.
/// </summary>
public static class EstadosProfesional
{
    public const string Activo = "ACTIVO";
    public const string Inactivo = "INACTIVO";
    public const string Baja = "BAJA";

    /// <summary>
    /// Exact match: callers trim and upper-case the value first.
    /// </summary>
    public static bool EsValido(string? estado) => estado is Activo or Inactivo or Baja;
}
