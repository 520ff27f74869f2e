/*
 * Byte-backed appointment kinds for migration: consultation, exam and service.
 */
namespace Zenmevo.Webfeel.Models
{
    public enum TurnoMigracionTipo : byte
    {
        Consulta = 1,
        Examen = 2,
        Servicio = 3
    }
}
