/*
 * Holds the Agendable role definition as ten string properties on top of RoleXmlDefinition.
 * AgendableEmergenciasXmlDefinition repeats exactly this set, and AgendableQxXmlDefinition extends
 * it.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class AgendableXmlDefinition : RoleXmlDefinition
    {
        public string MatriculaTipo { get; set; }
        public string MatriculaNro { get; set; }
        public string StampSignature { get; set; }
        public string ProvinciaID { get; set; }
        public string CUIT { get; set; }
        public string StampName { get; set; }
        public string StampTitle { get; set; }
        public string Photo { get; set; }
        public string Email { get; set; }
        public string Celular { get; set; }
    }
}
