/*
 * Holds the Empresa role definition on RoleXmlDefinition: description, business name, connection
 * string, database and CUIT, all as strings.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class EmpresaXmlDefinition : RoleXmlDefinition
    {
        public string Description { get; set; }
        public string RazonSocial { get; set; }
        public string ConnectionString { get; set; }
        public string BD { get; set; }
        public string CUIT { get; set; }
    }
}
