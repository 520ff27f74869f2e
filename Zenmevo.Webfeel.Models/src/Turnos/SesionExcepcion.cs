/*
 * Holds one exception to a session, linked by IdSesion: the date range it covers, a reason code,
 * two optional flags and notes.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
    public class SesionExcepcion
    {
        public int IdSesionExcepcion { get; set; }
        public int IdSesion { get; set; }
        public System.DateTime VigenciaDesde { get; set; }
        public System.DateTime VigenciaHasta { get; set; }
        public string IdTipoMotivoExcepcion { get; set; }
        public bool? Facturable { get; set; }
        public bool? Liquidable { get; set; }
        public string Observaciones { get; set; }
    }
}
