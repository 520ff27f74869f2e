/*
 * Links an entity to a role, with a validity window, relations and an XML payload that is parsed
 * lazily. RoleID is not stored on its own: reads go through the Role object and writes replace it.
 * Equality and hashing use the entity and role IDs, the description and both dates. Order,
 * Relations, the XML and the identity of the Role object are left out.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Entities
{
    public class EntityRole : IEntityRole, IEquatable<EntityRole>
    {
        public EntityRole()
        {
        }

        public EntityRole(Enums.Roles role)
            : this()
        {
            // The enum is wrapped in a new Role, so RoleID then reads from that object.
            Role = new Role(role);
        }

        public string EntityID { get; set; }

        public int EntRoleID { get; set; }

        /// <summary>
        /// Reads 0 when Role is null. Each set builds a fresh Role from the integer and drops the
        /// previous Role object along with anything it held.
        /// </summary>
        public int RoleID
        {
            get
            {
                return Role?.RoleID ?? 0;
            }
            set
            {
                Role = new Role(value);
            }
        }

        public string Order { get; set; }

        public string Description { get; set; }

        public DateTime? DateFrom { get; set; }

        public DateTime? DateTo { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public Role Role { get; set; }

        public IEnumerable<EntityRelation> Relations { get; set; }

        [Newtonsoft.Json.JsonIgnore]
        public string ConsolidatedXml { get; set; }

        private XDocument _consolidatedXml;

        [Newtonsoft.Json.JsonIgnore]
        public XDocument ParseConsolidatedXml
        {
            get
            {
                if (_consolidatedXml == null && !string.IsNullOrWhiteSpace(ConsolidatedXml))
                {
                    _consolidatedXml = XDocument.Parse(ConsolidatedXml);
                }

                return _consolidatedXml;
            }
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as EntityRole);
        }

        /// <summary>
        /// Compares IDs, RoleID, Description and both dates; two roles differing only in Order,
        /// Relations or XML count as equal.
        /// </summary>
        public bool Equals(EntityRole other)
        {

            return other != null &&
                    this.EntityID == other.EntityID &&
                    this.EntRoleID == other.EntRoleID &&
                    this.RoleID == other.RoleID &&
                    this.Description == other.Description &&
                    this.DateFrom == other.DateFrom &&
                    this.DateTo == other.DateTo;
        }

        /// <summary>
        /// Combines the same six fields that Equals compares, so equal instances hash alike; the
        /// multiplications wrap on overflow in the default unchecked context.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1989541724;
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(EntityID);
            hashCode = hashCode * -1521134295 + EntRoleID.GetHashCode();
            hashCode = hashCode * -1521134295 + RoleID.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Description);
            hashCode = hashCode * -1521134295 + DateFrom.GetHashCode();
            hashCode = hashCode * -1521134295 + DateTo.GetHashCode();
            return hashCode;
        }
    }
}
