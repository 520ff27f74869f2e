/*
 * Holds one typed relation from OriginalID to a target given by TargetType and a string or
 * optional integer ID, plus raw XMLData text.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
    public class ReglaRelation
    {
        public int ReglaRelationID { get; set; }
        public string RelationType { get; set; }
        public int OriginalID { get; set; }
        public string TargetType { get; set; }
        public string TargetID { get; set; }
        public int? TargetIntID { get; set; }
        public string Description { get; set; }
        public string XMLData { get; set; }
    }
}
