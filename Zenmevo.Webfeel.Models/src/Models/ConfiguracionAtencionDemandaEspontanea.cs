/*
 * Settings with integer plan, origin, department and professional codes, an optional clinic, a
 * care type string, an automatic processing flag, and three EReglaTipo values for expected, error
 * and copay rules.
 */
namespace Zenmevo.Webfeel.Models.Models
{
    public class ConfiguracionAtencionDemandaEspontanea
    {
        public int EncounterIdentifierPlan { get; set; }

        public int OriginCode { get; set; }

        public int? ClinicId { get; set; }

        public int DepartmentCode { get; set; }

        public int IdProfesional { get; set; }

        public string TipoAtencion { get; set; }

        public bool ProcesamientoAutomatico { get; set; }

        public EReglaTipo TipoReglaEsperado { get; set; }

        public EReglaTipo TipoReglaError { get; set; }

        public EReglaTipo TipoReglaCopago { get; set; }
    }
}
