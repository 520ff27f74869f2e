/*
 * Adds the entity role IDs of both sides to a relation.
 */
namespace Zenmevo.Webfeel.Models.Relations
{
    public class EntityRelationWithRoles: EntityRelation
    {
        public int? EntRoleID { get; set; }
        public int? EntRoleRelatedID { get; set; }
    }
}
