/*
 * Builds the typed errors for audit lookups, date-range and ordering validation, and export
 * limits.
 */
using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Auditoria;

public static class AuditoriaErrors
{
    /// <summary>
    /// Not-found error whose message embeds the requested id, so each call builds a new instance.
    /// </summary>
    public static Error NoEncontrada(long id) =>
        Error.NotFound("Auditoria.NoEncontrada", $"No se encontró la auditoría {id}.");

    public static readonly Error RangoFechasInvalido =
        Error.Validation(
            "Auditoria.RangoFechasInvalido",
            "La fecha desde no puede ser posterior a la fecha hasta.");

    public static readonly Error OrdenInvalido =
        Error.Validation("Auditoria.OrdenInvalido", "La columna de ordenamiento no es válida.");

    /// <summary>
    /// The message formats 30000 with es-AR grouping, giving "30.000"; the number here is only text
    /// and does not enforce the limit.
    /// </summary>
    public static readonly Error LimiteExportacionExcedido =
        Error.Validation(
            "Auditoria.LimiteExportacionExcedido",
            $"La exportación supera el máximo de {30000.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("es-AR"))} filas. Aplique un período de fechas u otros filtros e intente nuevamente.");
}
