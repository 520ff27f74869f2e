/*
 * PersonRole subtype that only adds a free-text role description.
 */
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    public class DynamicRole : PersonRole
    {
        public string RoleDescription { get; set; }
    }
}
