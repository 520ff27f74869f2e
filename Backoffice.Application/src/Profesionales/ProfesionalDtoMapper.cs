/*
 * Converts a Profesional domain entity into a ProfesionalDto by copying each of its properties
 * unchanged.
 */
using Backoffice.Domain.Profesionales;

namespace Backoffice.Application.Profesionales;

internal static class ProfesionalDtoMapper
{
    /// <summary>
    /// Expects a non-null entity; a null argument fails on the first property access.
    /// </summary>
    public static ProfesionalDto Map(Profesional profesional)
    {
        // Arguments are positional, so their order must match the ProfesionalDto constructor;
        // adding or reordering a parameter there means updating this list, and two adjacent
        // arguments of the same type would swap silently if misordered.
        return new ProfesionalDto(
            profesional.EntityId,
            profesional.EntRoleId,
            profesional.Nombres,
            profesional.Apellidos,
            profesional.NombreCompleto,
            profesional.Dni,
            profesional.Cuit,
            profesional.MatriculaNacionalNro,
            profesional.MatriculaProvincialNro,
            profesional.MatriculaTipo,
            profesional.Email,
            profesional.Celular,
            profesional.Sexo,
            profesional.FechaNacimiento,
            profesional.ProvinciaId,
            profesional.Especialidad,
            profesional.Activo,
            profesional.EstadoProfesional,
            profesional.Estado,
            profesional.FechaSolicitud,
            profesional.FechaAprobacion,
            profesional.EstadoRegistro,
            profesional.CodProfesionalSisa,
            profesional.IdProfesionalEges,
            profesional.MatriculaNacionalAuxiliar,
            profesional.MatriculaProvincialAuxiliar,
            profesional.TieneClave);
    }
}
