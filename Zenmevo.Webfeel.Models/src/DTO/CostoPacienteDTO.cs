/*
 * Holds one patient cost row: entity ID, code, XML data for the item and its service, an optional
 * relation ID, Excluido and the plan name.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class CostoPacienteDTO
    {
        public string EntityID { get; set; }
        public string Code { get; set; }
        public string XMLData { get; set; }
        public string ServiceXMLData { get; set; }
        public int? IdRelation { get; set; }
        public string Excluido { get; set; }
        public string PlanNombre { get; set; }
    }
}
