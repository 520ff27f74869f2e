/*
 * Base role definition holding a dictionary of named extra-field entries, null until assigned.
 */
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Config
{
    public class RoleXmlDefinition
    {
        public Dictionary<string, RoleXmlExtraFieldDefinition> ExtraFieldDefinitions { get; set; }
    }
}
