namespace Backoffice.Application.Auditoria;

public interface IAuditoriaMetricas
{
    /// <summary>
    /// Counts an audit entry that could not be written.
    /// </summary>
    void IncrementarFallasRegistro();
}
