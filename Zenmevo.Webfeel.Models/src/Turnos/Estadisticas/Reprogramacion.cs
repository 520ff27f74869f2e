/*
 * Holds one row of rescheduling statistics: an appointment state and reason with their count, plus
 * the site, agendable and break reason the count belongs to, each as an ID or code with its
 * description.
 */
namespace Zenmevo.Webfeel.Models.Turnos.Estadisticas
{
    public class Reprogramacion
    {
        public string CitaEstado { get; set; }
        public MotivoRepro Motivo { get; set; }
        public int Cantidad { get; set; }
        public int HayEsquema { get; set; }
        public int HayReceso { get; set; }
        public int? IDFeriado { get; set; }
        public int? SedeID { get; set; }
        public string SedeDescrip { get; set; }
        public int? AgendableID { get; set; }
        public string AgendableDescrip { get; set; }
        public string RecesoMotivo { get; set; }
        public string RecesoMotivoDescrip { get; set; }
    }
}
