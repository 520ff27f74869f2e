/*
 * One appointment line in a report: date and time as text, coverage, plan, patient, Tomador, state
 * code and its description, observation, PrimeraVez and Sobreturno held as strings, and the
 * FormaAtencion number.
 */
namespace Zenmevo.Webfeel.Models.Turnos.DTOs
{
    public class DetalleReporteDTO
    {
        public string Fecha { get; set; }

        public string Hora { get; set; }

        public string Cobertura { get; set; }

        public string Plan { get; set; }

        public string Paciente { get; set; }

        public string Tomador { get; set; }

        public string CodigoEstado { get; set; }

        public string Observacion { get; set; }

        public string DescripcionEstado { get; set; }

        public string PrimeraVez { get; set; }

        public string Sobreturno { get; set; }

        public int FormaAtencion { get; set; }
    }
}
