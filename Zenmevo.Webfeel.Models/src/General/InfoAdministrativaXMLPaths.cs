/*
 * Three string settings, null until set, for the DireitosDeveres and DerechosDeberesSN fields.
 */
namespace Zenmevo.Webfeel.Models.General
{
    public class InfoAdministrativaXMLPaths
    {
        public string DireitosDeveresData { get; set; }
        public string DireitosDeveresUsuario { get; set; }
        public string DerechosDeberesSN { get; set; }
    }
}
