/*
 * Groups one definition object per role into a single container, with one property each from
 * PacienteTemporario through Candidato.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class RoleXmlDefinitions
    {
        /// <summary>
        /// Each property is set independently and stays null until assigned, so readers must check
        /// for null before using any role definition.
        /// </summary>
        public PacienteTemporarioXmlDefinition PacienteTemporario { get; set; }
        public AgendableXmlDefinition Agendable { get; set; }
        public AgendableQxXmlDefinition AgendableQx { get; set; }
        public AgendableEmergenciasXmlDefinition AgendableEmergencias { get; set; }
        public ProfesionalXmlDefinition Profesional { get; set; }
        public UsuarioXmlDefinition Usuario { get; set; }
        public UsuarioWebXmlDefinition UsuarioWeb { get; set; }
        public CoberturaXmlDefinition Cobertura { get; set; }
        public PlanXmlDefinition Plan { get; set; }
        public SedeXmlDefinition Sede { get; set; }
        public PrestadorXmlDefinition Prestador { get; set; }
        public EmpresaXmlDefinition Empresa { get; set; }
        public EspecialidadXmlDefinition Especialidad { get; set; }
        public SistemaExternoXmlDefinition SistemaExterno { get; set; }
        public CandidatoXmlDefinition Candidato { get; set; }
    }
}
