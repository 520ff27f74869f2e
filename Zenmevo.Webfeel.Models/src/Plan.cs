/*
 * An EntityRole built with Roles.Plan that holds a single Cobertura reference, null until
 * assigned.
 */
using Zenmevo.Webfeel.Models.Entities;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.Models
{
    public class Plan : EntityRole
    {
        public Plan() : base(Roles.Plan)
        {
        }

        public Cobertura Cobertura { get; set; }
    }
}
