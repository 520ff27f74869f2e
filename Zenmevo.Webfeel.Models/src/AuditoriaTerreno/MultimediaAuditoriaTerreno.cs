/*
 * Describes one media attachment by file name, ID and MIME type.
 */
namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class MultimediaAuditoriaTerreno
    {
        public string NombreArchivo { get; set; }
        public string Id { get; set; }
        public string Mime { get; set; }
    }
}
