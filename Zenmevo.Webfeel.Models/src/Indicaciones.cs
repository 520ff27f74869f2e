/*
 * Plain property bag keyed by IndicacionID, with text, URL text and two optional reference IDs.
 */
namespace Zenmevo.Webfeel.Models
{
    public class Indicaciones
    {
        public int IndicacionID { get; set; }
        public string Texto { get; set; }
        public string UrlTexto { get; set; }
        public int? EspecialidadID { get; set; }
        public string PrestacionID { get; set; }
    }
}
