/*
 * Puts person fields and role fields in one contract, so a single object carries identity, role
 * identifiers, an optional validity window, relations and a ConsolidatedXml string, without
 * inheriting IPerson or IEntityRole.
 */
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models.Entities
{
    // Information of a person in a specific role
    public interface IPersonRole
    {
        string EntityID {get;set;}
        string SurNames { get; set; }
        string Names { get; set; }
        DateTime DOB { get; set; }
        string Sexo { get; set; }
        int EntRoleID { get; set; }
        int RoleID { get; set; }
        DateTime? DateFrom { get; set; }
        DateTime? DateTo { get; set; }
        string ConsolidatedXml { get; set; }
        IEnumerable<EntityRelation> Relations { get; set; }
    }
}
