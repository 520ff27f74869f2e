/*
 * Holds the editable fields of a professional. ProfesionalService.UpdateAsync copies each field
 * onto the entity, and Clave is null when not sent.
 */
namespace Backoffice.Application.Profesionales;

public sealed record ActualizarProfesionalRequest(
    string Nombres,
    string Apellidos,
    string Dni,
    string Cuit,
    string MatriculaNacionalNro,
    string MatriculaProvincialNro,
    string? MatriculaTipo,
    string? Email,
    string? Celular,
    string? Sexo,
    DateTime? FechaNacimiento,
    string? ProvinciaId,
    string? Especialidad,
    string? Clave = null);
