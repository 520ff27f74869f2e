/*
 * An appointment (Cita) that also carries an optional holiday id.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
    public class CitaFueraRango : Cita
    {
        public int? IDFeriado { get; set; }
    }
}
