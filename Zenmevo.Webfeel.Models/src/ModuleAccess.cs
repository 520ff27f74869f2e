/*
 * Maps each listed module to its permitted access flags in a static table, and exposes a list of
 * module access entries built from that table.
 */
using static Zenmevo.Webfeel.Models.Modules;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models
{
    public class ModuleAccess
    {
        public WebfeelModule Module { get; set; }
        public int Id { get { return (int)Module; } }
        public string Name { get { return Module.ToString(); } }
        /// <summary>
        /// Looked up on every read, so a module missing from the table throws KeyNotFoundException.
        /// </summary>
        public AccessTypes AccessTypes { get { return ModulesPermissions.PermissionsDictionary[Module]; } }
    }

    public static class ModulesPermissions
    {
        public static AccessTypes GetAccessTypes(WebfeelModule module)
        {
            return PermissionsDictionary[module];
        }

        public static readonly Dictionary<WebfeelModule, AccessTypes> PermissionsDictionary = new Dictionary<WebfeelModule, AccessTypes>
        {
            {WebfeelModule.Login,                   AccessTypes.Execute },
            {WebfeelModule.Roles,                   AccessTypes.Read | AccessTypes.Add | AccessTypes.Update | AccessTypes.Remove },
            {WebfeelModule.CancelarProcedimiento,   AccessTypes.Execute },
            {WebfeelModule.Agenda,                  AccessTypes.Read | AccessTypes.Add | AccessTypes.Update | AccessTypes.Remove }
        };

        /// <summary>
        /// Must stay declared after PermissionsDictionary, because static initializers run in text
        /// order and the dictionary would otherwise still be null here.
        /// </summary>
        public static readonly List<ModuleAccess> PermissionsList = PermissionsDictionary.Select(p => new ModuleAccess() { Module = p.Key}).ToList();
    }
}
