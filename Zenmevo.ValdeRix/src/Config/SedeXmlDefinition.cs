/*
 * Holds the Sede role definition: description, business name, address, phone and email strings.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class SedeXmlDefinition : RoleXmlDefinition
    {
        public string Description { get; set; }
        public string RazonSocial { get; set; }
        public string Domicilio { get; set; }
        public string Telefono { get; set; }
        public string Email { get; set; }
    }
}
