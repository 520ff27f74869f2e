/*
 * Defines two immutable positional records: one holding a Profesional's identity, registration and
 * status values, and a one-field request carrying a new Estado string.
 */
using System;

namespace Backoffice.Application.Profesionales;

/// <summary>
/// Equality compares every member by value; the nullable members may be absent, while Id, names,
/// Dni, Estado and EstadoRegistro are non-nullable.
/// </summary>
public sealed record ProfesionalDto(
    string Id,
    int EntRoleId,
    string Nombres,
    string Apellidos,
    string NombreCompleto,
    string Dni,
    string? Cuit,
    string? MatriculaNacionalNro,
    string? MatriculaProvincialNro,
    string? MatriculaTipo,
    string? Email,
    string? Celular,
    string? Sexo,
    DateTime? FechaNacimiento,
    string? ProvinciaId,
    string? Especialidad,
    bool Activo,
    string? EstadoProfesional,
    string Estado,
    DateTime? FechaSolicitud,
    DateTime? FechaAprobacion,
    string EstadoRegistro,
    string? CodProfesionalSisa,
    string? IdProfesionalEges,
    string? MatriculaNacionalAuxiliar,
    string? MatriculaProvincialAuxiliar,
    bool TieneClave);

/// <summary>
/// Holds only the target Estado text, with no validation in the record itself.
/// </summary>
public sealed record CambiarEstadoProfesionalRequest(string Estado);
