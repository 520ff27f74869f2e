/*
 * Holds the Plan role definition: a description and an Organizacion string.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class PlanXmlDefinition : RoleXmlDefinition
    {
        public string Description { get; set; }
        public string Organizacion { get; set; }

    }
}
