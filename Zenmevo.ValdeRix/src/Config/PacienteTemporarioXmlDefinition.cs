/*
 * Adds one EdadEstimadaProvisional string, null until set, to the inherited role definition.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class PacienteTemporarioXmlDefinition : RoleXmlDefinition
    {
        public string EdadEstimadaProvisional { get; set; }
    }
}
