/*
 * Holds the Usuario role definition. It differs from UsuarioWebXmlDefinition by dropping Celular
 * and adding RefreshToken.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class UsuarioXmlDefinition : RoleXmlDefinition
    {
        public string Alias { get; set; }
        public string Email { get; set; }
        public string Clave { get; set; }
        public string ActivationToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
