/*
 * Holds the Profesional role definition on RoleXmlDefinition, with license, DNI, registry and
 * status fields, all as strings.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class ProfesionalXmlDefinition : RoleXmlDefinition
    {
        public string MatriculaTipo { get; set; }
        public string MatriculaNro { get; set; }
        public string DNI { get; set; }
        public string CodProfesionalSisa { get; set; }
        public string IdProfesionalEges { get; set; }
        public string MatriculaNacionalAuxiliar { get; set; }
        public string MatriculaProvincialAuxiliar { get; set; }
        public string EstadoRegistro { get; set; }
        /// <summary>
        /// The request and approval dates are kept as strings, not DateTime.
        /// </summary>
        public string FechaSolicitud { get; set; }
        public string FechaAprobacion { get; set; }
    }
}
