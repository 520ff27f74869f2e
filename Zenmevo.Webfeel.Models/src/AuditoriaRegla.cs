/*
 * One rule evaluated within an Auditoria entry: configured value, evaluated value, nullable result
 * and detail, tied back through AuditoriaId.
 */
namespace Zenmevo.Webfeel.Models
{
    public class AuditoriaRegla
    {
        public long Id { get; set; }
        public long AuditoriaId { get; set; }
        public EReglaTipo TipoRegla { get; set; }
        public string Descripcion { get; set; }
        public string ValorConfigurado { get; set; }
        public string ValorEvaluado { get; set; }
        public bool? Resultado { get; set; }
        public string Detalle { get; set; }

        // Navegacion
        public Auditoria Auditoria { get; set; }
    }
}
