/*
 * Immutable record holding one auto-registro request, with identity, registration, contact and
 * review fields, and its Estado typed by the domain's AutoRegistroEstado.
 */
using Backoffice.Domain.AutoRegistros;

namespace Backoffice.Application.AutoRegistros;

/// <summary>
/// Positional record with value equality over every field; FechaNacimiento and FechaRevision may be
/// null, while FechaSolicitud always holds a value.
/// </summary>
public sealed record AutoRegistroDto(
    long Id,
    string Nombres,
    string Apellidos,
    string NombreCompleto,
    string Dni,
    string Cuit,
    string MatriculaNacionalNro,
    string MatriculaProvincialNro,
    string MatriculaNacionalAuxiliar,
    string MatriculaProvincialAuxiliar,
    string MatriculaTipo,
    string IdProfesionalEges,
    string CodProfesionalSisa,
    bool TieneClave,
    string Email,
    string Celular,
    string Sexo,
    DateTime? FechaNacimiento,
    string ProvinciaId,
    string Especialidad,
    bool SisaOk,
    bool EgesOk,
    AutoRegistroEstado Estado,
    DateTime FechaSolicitud,
    DateTime? FechaRevision,
    string RevisadoPor,
    string Observaciones);
