/*
 * Both login errors are Unauthorized; the credentials error covers blank input, an unknown user
 * and a wrong password alike.
 */
using Backoffice.Domain.Common.Primitives;

namespace Backoffice.Application.Auth;

public static class AuthErrors
{
    public static readonly Error CredencialesInvalidas = Error.Unauthorized(
        "Auth.CredencialesInvalidas", "Usuario o contrasena incorrectos.");

    public static readonly Error UsuarioInactivo = Error.Unauthorized(
        "Auth.UsuarioInactivo", "El usuario esta inactivo.");
}
