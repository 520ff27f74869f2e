/*
 * Ties a rule, by ReglaID, to an entity or entity role under a relation type.
 */
namespace Zenmevo.Webfeel.Models.Reglas
{
    public class ReglaEntity
    {
        public int ID { get; set; }
        public int ReglaID { get; set; }
        public string RelationType { get; set; }
        public int? EntRoleID { get; set; }
        public string EntityID { get; set; }
    }
}
