/*
 * A flat data holder with no logic beyond a parameterless constructor. Patient, provider, client
 * and plan each appear as a string identifier, an integer role id and a name string, and the
 * service has a string id, a description and double cost, copago and discount. Dates, Anulado and
 * XMLData are kept as raw strings, so parsing them is up to whoever reads the object.
 */
namespace Zenmevo.Webfeel.Models.Turnos
{
    public class DWCita
    {
        public int idTransaccion { get; set; }
        public string actid { get; set; }

        public int IdCita { get; set; }
        public string PatientID { get; set; }
        public int RolID { get; set; }
        public string PatientNames { get; set; }
        public string ProviderID { get; set; }
        public int ProviderRolID { get; set; }
        public string ProviderNames { get; set; }
        public string IDClient { get; set; }
        public int ClientrolID { get; set; }
        public string Client { get; set; }

        public string IDPlan { get; set; }
        public int PlanRolID { get; set; }
        public string Plan { get; set; }
       public string ServiceID { get; set; }
        public string ServiceDescription { get; set; }
        /// <summary>
        /// Amounts are double, so sums of them carry binary floating-point rounding.
        /// </summary>
        public double ServiceCosto { get; set; }
        public double Copago { get; set; }
        public double ServiceDescuento { get; set; }

        public string XMLData { get; set; }
        public string DateFrom { get; set; }
        public string DateTo { get; set; }
        public int NroLiquidacion { get; set; }
        public string Anulado { get; set; }
        /// <summary>
        /// idCitas, idCitaExterna and idCitaRelated are separate from IdCita; nothing here links or
        /// checks them.
        /// </summary>
        public int idCitas { get; set; }
        public string Planes_Cobertura { get; set; }
        public string idPlanes_Cobertura { get; set; }
        public string Plano { get; set; }
        public string idPlano { get; set; }
        public string CCosto { get; set; }
        public string CCostoDesc { get; set; }
        public string NroFactura { get; set; }
        public double ImporteCobrado { get; set; }
        public int idCitaExterna { get; set; }
        public int idCitaRelated { get; set; }
        public string Mensajeria { get; set; }

        /// <summary>
        /// A plain int, not the Especialidad type that Derivacion uses.
        /// </summary>
        public int Especialidad { get; set; }
        public string NroAfiliado { get; set; }
        
        public DWCita() { }
    }
}
