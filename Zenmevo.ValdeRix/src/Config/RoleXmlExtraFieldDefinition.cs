/*
 * Pairs a Field name with an XmlPath; both are plain strings, null until set.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class RoleXmlExtraFieldDefinition
    {
        public string Field { get; set; }
        public string XmlPath { get; set; }
    }
}
