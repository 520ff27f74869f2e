/*
 * Holds a count of relations between a role and a related role, with both role descriptions.
 */
namespace Zenmevo.Webfeel.Models.Relations
{
    public class EntityRelationQuantity
    {
        public int RoleId { get; set; }
        public string RoleDescription { get; set; }
        public int RelatedRoleId { get; set; }
        public string RelatedRoleDescription { get; set; }
        public int Quantity { get; set; }
    }
}
