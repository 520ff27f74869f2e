/*
 * Holds the SistemaExterno role definition: description, connection string, SOAP URL and database
 * name, all strings.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class SistemaExternoXmlDefinition : RoleXmlDefinition
    {
        public string Description { get; set; }
        public string ConnectionString { get; set; }
        public string SOAPURL { get; set; }
        public string BD { get; set; }
    }
}
