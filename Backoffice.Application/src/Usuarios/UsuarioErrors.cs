/*
 * Errors of the backoffice user operations; the API uses each code as the problem title and maps
 * the types to 404, 409 and 400.
 */
using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Usuarios;

public static class UsuarioErrors
{
    public static Error NoEncontrado(long id) =>
        Error.NotFound("Usuario.NoEncontrado", $"No se encontro el usuario {id}.");

    public static Error UsernameDuplicado(string username) =>
        Error.Conflict("Usuario.UsernameDuplicado", $"Ya existe un usuario con el nombre '{username}'.");

    public static readonly Error DatosRequeridos =
        Error.Validation("Usuario.DatosRequeridos", "Usuario, clave y rol son obligatorios.");
}
