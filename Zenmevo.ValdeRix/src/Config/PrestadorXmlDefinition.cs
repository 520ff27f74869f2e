/*
 * Holds the Prestador role definition, which adds only a description string.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class PrestadorXmlDefinition : RoleXmlDefinition
    {
        public string Description { get; set; }
    }
}
