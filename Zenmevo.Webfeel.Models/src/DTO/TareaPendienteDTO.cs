/*
 * Display row for a pending task, filled by TareaDTO.GetTareaPendiente. Dates are preformatted
 * yyyy/MM/dd strings, FechaFin may hold Pendiente, and Dias is the number of days until due,
 * negative once overdue.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class TareaPendienteDTO
    {
        public string ActID { get; set; }
        public string EntityID { get; set; }
        public string ActTypeID { get; set; }
        public string Vencimiento { get; set; }
        public string Paciente { get; set; }
        public string FechaNac { get; set; }
        public int? Edad { get; set; }
        public string Grupo { get; set; }
        public string Descripcion { get; set; }
        public string Responsable { get; set; }
        public int Dias { get; set; }
        public string FechaFin { get; set; }
    }
}
