namespace Backoffice.Domain.AutoRegistros;

/// <summary>
/// Stored as its integer value in AutoRegistros.Estado.
/// </summary>
public enum AutoRegistroEstado
{
    Pendiente = 0,
    Aprobado = 1,
    Rechazado = 2
}
