/*
 * An entity's role assignment: role identifiers, an ordering string, an optional DateFrom to
 * DateTo validity window, and its EntityRelation list.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Entities
{
    public interface IEntityRole
    {
        string EntityID { get; set; }
        int EntRoleID { get; set; }
        int RoleID { get; set; }
        string Order { get; set; }
        string Description { get; set; }
        DateTime? DateFrom { get; set; }
        DateTime? DateTo { get; set; }
        IEnumerable<EntityRelation> Relations { get; set; }
    }
}
