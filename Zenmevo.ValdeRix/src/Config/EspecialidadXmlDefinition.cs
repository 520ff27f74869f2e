/*
 * Adds a single Description string to the inherited extra-field definitions.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class EspecialidadXmlDefinition : RoleXmlDefinition
    {
        public string Description { get; set; }
    }
}
