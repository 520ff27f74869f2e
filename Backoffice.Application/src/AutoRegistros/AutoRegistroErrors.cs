/*
 * Builds the Error values used when ingesting, reviewing or reprocessing auto-registros, each with
 * a code prefixed "AutoRegistro." and a NotFound, Conflict or Validation kind. Two factories fold
 * call data into the message; the rest are shared static instances.
 */
using Backoffice.Domain.Common.Primitives;
using System.Collections.Generic;

namespace Backoffice.Application.AutoRegistros;

/// <summary>Códigos de error de la ingesta y la resolución de auto-registros.</summary>
public static class AutoRegistroErrors
{
    /// <summary>
    /// The id goes into the message, so 42 gives "No se encontro el auto-registro 42."
    /// </summary>
    public static Error NoEncontrado(long id) =>
        Error.NotFound("AutoRegistro.NoEncontrado", $"No se encontro el auto-registro {id}.");

    /// <summary>
    /// The codes are joined with ";" as the description, so ["Dni","Email"] gives "Dni;Email", and
    /// an empty sequence gives an empty description.
    /// </summary>
    public static Error DatosDuplicados(IEnumerable<string> codigos)
        => Error.Conflict("AutoRegistro.DatosDuplicados", string.Join(";", codigos));

    /// <summary>
    /// This is a Conflict, not a Validation error, because the request can be well formed while the
    /// record is no longer pending.
    /// </summary>
    public static readonly Error NoPendiente =
        Error.Conflict("AutoRegistro.NoPendiente", "El auto-registro ya fue revisado y no esta pendiente.");

    /// <summary>No se puede aprobar porque el profesional no validó contra EGeS.</summary>
    public static readonly Error EgesNoValido =
        Error.Conflict("AutoRegistro.EgesNoValido", "No se puede aprobar: el profesional no valido contra EGeS.");
    
    /// <summary>
    /// The validation errors below only carry messages; the checks themselves live elsewhere.
    /// </summary>
    public static readonly Error NombreRequerido =
        Error.Validation("AutoRegistro.NombreRequerido", "Nombres y Apellidos son obligatorios.");

    public static readonly Error NombreInvalido =
        Error.Validation("AutoRegistro.NombreInvalido", "Nombres y Apellidos solo pueden contener letras.");

    public static readonly Error DatosNumericosInvalidos =
        Error.Validation("AutoRegistro.DatosNumericosInvalidos", "DNI y matrículas solo pueden contener números.");

    public static readonly Error SexoRequerido =
        Error.Validation("AutoRegistro.SexoRequerido", "Sexo es obligatorio.");

    public static readonly Error ClaveInvalida =
        Error.Validation("AutoRegistro.ClaveInvalida", 
            "La contraseña debe tener más de 8 caracteres, al menos una mayúscula, una minúscula y un símbolo especial.");

    /// <summary>Corrección/reproceso manual: sólo se puede tocar un registro pendiente.</summary>
    public static readonly Error NoReprocesable =
        Error.Conflict("AutoRegistro.NoReprocesable", "Solo se puede reprocesar un auto-registro pendiente.");
}
