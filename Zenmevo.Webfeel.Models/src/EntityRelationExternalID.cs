/*
 * Extends a relation with an external identifier and its type, and defines value equality over the
 * entity IDs, dates, relation type and external identifier.
 */
using static Zenmevo.Webfeel.Models.Enums;
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models
{
    public class EntityRelationExternalID : EntityRelation, IEquatable<EntityRelationExternalID>
    {
        public string ExternalIdType { get; set; }
        public string ExternalID { get; set; }

        public bool Equals(EntityRelationExternalID other)
        {
            if (other == null)
                return false;

            // IdRelation, the role IDs and XMLData are not compared, so two relations that differ
            // only in those count as equal.
            if (this.EntityID == other.EntityID
                && this.DateFrom == other.DateFrom
                && this.DateTo == other.DateTo
                && this.EntityRelatedID == other.EntityRelatedID
                && this.ExternalID == other.ExternalID
                && this.ExternalIdType == other.ExternalIdType
                && this.RelationType == other.RelationType
                )
                return true;
            else
                return false;

        }

        public override bool Equals(object obj)
        {
            // Any object that is not an EntityRelationExternalID becomes null here and compares
            // unequal.
            return this.Equals(obj as EntityRelationExternalID);
        }

        public override int GetHashCode()
        {
            var hashCode = -231484290;
            // Hashes only the two external fields, which equality also compares, so equal objects
            // always share a hash.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ExternalIdType);
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(ExternalID);
            return hashCode;
        }
    }
}
