/*
 * Count of appointments grouped by agendable, site and appointment specialty, with each group's
 * IDs and display names.
 */
namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    public class CitasAgrupadasDTO
    {
       public  int Cantidad { get; set; }
       public  int IdAgendable { get; set; }
       public string SurNamesAgendable { get; set; }
       public string NamesAgendable { get; set; }
       public  int IdSede { get; set; }
       public string DescripSede { get; set; }
       public int IdEspecialidadCita { get; set; }
       public string DescripEspecialidadCita { get; set; }
    }
}
