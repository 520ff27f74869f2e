namespace Backoffice.Application.Auditoria;

/// <summary>
/// Builds the xlsx files of the audit screens.
/// </summary>
public interface IAuditoriaExcelExporter
{
    /// <summary>
    /// One row per audit entry.
    /// </summary>
    byte[] ExportarListado(IReadOnlyList<AuditoriaExportacionDto> auditorias);

    /// <summary>
    /// One row per field of the entry's before and after states.
    /// </summary>
    byte[] ExportarEstados(AuditoriaDetalleDto auditoria);
}
