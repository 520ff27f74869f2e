namespace Backoffice.Application.Auditoria;

/// <summary>
/// Convenciones de "actor" usadas en Auditoria.Username. Las operaciones de
/// sistema no comparten el nombre: los jobs recurrentes usan SISTEMA y la
/// ingesta SISA/EGES usa SISTEMA:INGESTA, asi del log se
/// distingue cual proceso actuo.
/// </summary>
public static class AuditoriaActores
{
    /// <summary>Jobs recurrentes.</summary>
    public const string Sistema = "SISTEMA";

    /// <summary>Ingesta SISA.</summary>
    public const string SistemaIngesta = "SISTEMA:INGESTA";

    /// <summary>
    /// Used when no username is available, so audit rows never carry a blank actor.
    /// </summary>
    public const string Desconocido = "DESCONOCIDO";

    /// <summary>
    /// Example: "  ana " becomes "ana", and null or "   " becomes DESCONOCIDO.
    /// </summary>
    public static string Normalizar(string? username)
    {
        return string.IsNullOrWhiteSpace(username) ? Desconocido : username.Trim();
    }
}
