/*
 * Builds the typed errors that ProfesionalService returns inside failed results, each with a
 * stable code of the form "Profesional.X" and a Spanish message. Fixed errors are shared static
 * instances, while errors that embed input are built per call. The Error factory used (NotFound,
 * Conflict, Validation, Problem) sets the kind of each failure.
 */
using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Profesionales;

public static class ProfesionalErrors
{
    public static Error NoEncontrado(string entityId) =>
        Error.NotFound("Profesional.NoEncontrado", $"No se encontro el profesional {entityId}.");

    /// <summary>
    /// The message is the duplicate codes joined with ";". For example, codes A1 and B2 give
    /// "A1;B2". CambiarEstadoAsync only calls this when at least one duplicate exists.
    /// </summary>
    public static Error RehabilitacionDuplicada(IEnumerable<string> codigos) =>
        Error.Conflict("Profesional.RehabilitacionDuplicada", string.Join(";", codigos));

    /// <summary>
    /// Returned both when the professional has no stored password and when reset-token generation
    /// yields nothing.
    /// </summary>
    public static readonly Error SinUsuarioWeb = Error.Validation(
        "Profesional.SinUsuarioWeb",
        "El profesional no tiene un usuario web con clave; no hay nada que restablecer.");

    public static readonly Error ClaveInvalida = Error.Validation(
        "Profesional.ClaveInvalida",
        "La contraseña debe tener más de 8 caracteres, al menos una mayúscula, una minúscula y un símbolo especial.");

    public static readonly Error NombreInvalido = Error.Validation(
        "Profesional.NombreInvalido",
        "Nombres y Apellidos solo pueden contener letras.");

    public static readonly Error DatosNumericosInvalidos = Error.Validation(
        "Profesional.DatosNumericosInvalidos",
        "DNI y matrículas solo pueden contener números.");

    /// <summary>
    /// Receives the estado as the caller sent it, before trimming and upper-casing, so the message
    /// echoes the raw input.
    /// </summary>
    public static Error EstadoInvalido(string estado) =>
        Error.Validation(
            "Profesional.EstadoInvalido",
            $"Estado de profesional no válido: '{estado}'. Debe ser ACTIVO, BAJA o INACTIVO.");

    /// <summary>
    /// Uses Problem rather than Validation because the input was accepted and only the mail
    /// delivery failed.
    /// </summary>
    public static readonly Error EmailResetNoEnviado = Error.Problem(
        "Profesional.EmailResetNoEnviado",
        "No se pudo enviar el mail de restablecimiento de contraseña. Intente nuevamente más tarde.");
}
