using Backoffice.Application.Usuarios;

namespace Backoffice.Application.Auth;

/// <summary>
/// Blank or whitespace values are rejected by UserAuthenticator before any repository lookup.
/// </summary>
public sealed record LoginRequest(string Username, string Password);

/// <summary>
/// Respuesta del login. User reutiliza el <see cref="UsuarioDto"/> canonico de
/// Application/Usuarios (ya incluye RoleCode y el ID), en lugar de duplicar un mini-record.
/// </summary>
public sealed record LoginResponse(string Token, UsuarioDto User, DateTime ExpiresAtUtc);
