/*
 * Holds one row of a hospitalization list report with typed values. Dates are nullable DateTime,
 * and Dias is a nullable int. QTDVisitas is a non-nullable int, so it reads 0 when no value is
 * set.
 */
using System;

namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class ReporteListaInternacion
    {
        public int I_ActSequenceID { get; set; }
        public string I_ActID { get; set; }
        public int PatientERID { get; set; }
        public string PatientID { get; set; }
        public string Patient { get; set; }
        public DateTime? DOB { get; set; }
        public string Sex { get; set; }
        public string IdInternacion { get; set; }
        public string IdOrden { get; set; }
        public string Prestador { get; set; }
        public DateTime? FechaInternacion { get; set; }
        public DateTime? FechaEgreso { get; set; }
        public string DiagnosticoEgreso { get; set; }
        public string Observaciones { get; set; }
        public string DestinoFinal { get; set; }
        /// <summary>
        /// Dias can be null, for example while no discharge date is set. Nothing here computes it
        /// from the two dates.
        /// </summary>
        public int? Dias { get; set; }
        public int QTDVisitas { get; set; }
        public string UserEgreso { get; set; }
        public string UserInternacion { get; set; }
    }
}
