/*
 * Holds the UsuarioWeb role definition: Alias, Celular, Email, Clave and ActivationToken, all
 * strings.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class UsuarioWebXmlDefinition : RoleXmlDefinition
    {
        public string Alias { get; set; }
        public string Celular { get; set; }
        public string Email { get; set; }
        public string Clave { get; set; }
        public string ActivationToken { get; set; }
    }
}
