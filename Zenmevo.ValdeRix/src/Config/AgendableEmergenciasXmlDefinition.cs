/*
 * Holds the AgendableEmergencias role definition as ten string properties added to
 * RoleXmlDefinition: license, stamp, province, CUIT, photo and contact values. Nothing here parses
 * or checks them.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class AgendableEmergenciasXmlDefinition : RoleXmlDefinition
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
