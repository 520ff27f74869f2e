/*
 * Holds one discharge record from an own clinic. It mixes typed and untyped values: id and
 * id_internac are required ints, PatientERID and idMessageO2K are nullable ints, and DateProcess
 * is a nullable DateTime. The admission and discharge dates stay strings, and they appear twice,
 * once as DateFrom/DateTo and once as fecha_ingreso/fecha_egreso. Nothing here keeps either pair
 * in step with the other.
 */
using System;

namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class EgresoClinicaPropia
    {
        public int id { get; set; }
        public string sist_origen { get; set; }
        public string prestador { get; set; }        
        public string sgh { get; set; }
        public string Profesional { get; set; }
        public int id_internac { get; set; }
        public string Status { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public string Patient { get; set; }
        public string SEX { get; set; }
        public string DOB { get; set; }
        public string nro_doc { get; set; }
        public string nro_afiliado { get; set; }
        public string diag_nombre { get; set; }
        public string diag_codigo { get; set; }
        public string IngresoDesc { get; set; }
        public string EgresoDesc { get; set; }
        public string nro_orden { get; set; }
        public string PatientID { get; set; }
        /// <summary>
        /// This is int? here, while CensoInternado holds PatientERID as a string, so moving a value
        /// between the two needs a conversion.
        /// </summary>
        public int? PatientERID { get; set; }       
        public string fecha_ingreso { get; set; }
        public string fecha_egreso { get; set; }
        public string IdOrden { get; set; }
        public int? idMessageO2K { get; set; }
        public string Statuso2k { get; set; }
        /// <summary>
        /// This is null until a value is assigned. It is the only DateTime-typed member in the
        /// record.
        /// </summary>
        public DateTime? DateProcess { get; set; }
    }
}
