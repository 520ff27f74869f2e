namespace Backoffice.Application.Auditoria;

/// <summary>
/// Column an audit listing is sorted by. Fecha is 0, so an omitted sortBy sorts by date.
/// </summary>
public enum AuditoriaSortBy
{
    Fecha = 0,
    Usuario = 1,
    Grupo = 2,
    Accion = 3,
    Entidad = 4
}
