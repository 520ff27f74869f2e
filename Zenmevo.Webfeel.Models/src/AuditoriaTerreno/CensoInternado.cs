/*
 * Holds one row of a hospitalized-patient census as a flat set of string properties. Every
 * property is a string, including dates, age, plan fields and the day counts Dias and DiasUTI, so
 * callers must parse and validate values themselves. Nothing here keeps DOB and Edad consistent
 * with each other. Patient identity appears in three forms: Afiliado, PatientID and PatientERID,
 * all as strings.
 */
namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class CensoInternado
    {
        public string Orden { get; set; }
        public string Tipo { get; set; }
        public string SubTipo { get; set; }
        public string Afiliado { get; set; }
        public string Patient { get; set; }
        public string DOB { get; set; }
        public string Edad { get; set; }
        public string PlanM { get; set; }
        public string PlanO { get; set; }
        public string PlanLinea { get; set; }
        public string DateFrom { get; set; }
        public string DateInternacion { get; set; }
        public string DateTo { get; set; }
        public string Dias { get; set; }
        public string DiasUTI { get; set; }
        public string TipoDiag { get; set; }
        public string DiagManual { get; set; }
        public string Diagnostico { get; set; }
        public string UserID { get; set; }
        public string DateCarga { get; set; }
        public string Status { get; set; }
        public string DateStatus { get; set; }
        public string Interviniente { get; set; }
        public string Prestador { get; set; }
        public string CodPrestador { get; set; }
        public string Localidad { get; set; }
        public string Sistema { get; set; }
        public string Observaciones { get; set; }
        public string OrdenTipo { get; set; }
        public string Area { get; set; }
        public string Llamado { get; set; }
        /// <summary>
        /// Observaciones, Observaciones2 and Observaciones3 are three separate free-text fields,
        /// and no property here merges them.
        /// </summary>
        public string Observaciones2 { get; set; }
        public string Cirugia { get; set; }
        public string Observaciones3 { get; set; }
        public string OS { get; set; }
        public string SEX { get; set; }
        public string Auditor { get; set; }
        public string PatientID { get; set; }
        public string PatientERID { get; set; }
    }
}
