namespace Backoffice.Domain.Profesionales;

/// <summary>
/// Operational states of a professional, stored in the EstadoProfesional node of the 403 role.
/// </summary>
public static class EstadosProfesional
{
    /// <summary>
    /// Exact match: callers trim and upper-case the value first.
    /// </summary>
    public static bool EsValido(string? estado) => estado is "ACTIVO" or "INACTIVO" or "BAJA";
}
