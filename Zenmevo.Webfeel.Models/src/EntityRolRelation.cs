/*
 * Links two entity roles by their IDs under a relation identifier, with optional start and end
 * dates.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class EntityRolRelation
    {
        public int? EntityRolID { get; set; }
        public int? EntityRolIDRelated { get; set; }
        public string RelationID { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? Dateto { get; set; }
    }
}
