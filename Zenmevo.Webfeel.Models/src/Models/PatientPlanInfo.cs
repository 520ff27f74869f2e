/*
 * Patient plan summary with person, company, credential, CPF, medical and dental plans, and their
 * start and end dates. Age is a string, and the dates are not nullable, so a missing date shows up
 * as DateTime.MinValue rather than null.
 */
using System;

namespace Zenmevo.Webfeel.Models.Models
{
    public class PatientPlanInfo
    {
        public string Persona { get; set; }

        public string Empresa { get; set; }

        public string Edad { get; set; }

        public string Credencial { get; set; }
    
        public string CodBeneficiario { get; set; }

        public string CPF { get; set; }

        public string PlanOdontologico { get; set; }

        public string PlanMedico { get; set; }

        public DateTime InicioPlanMedico { get; set; }

        public DateTime BajaPlanMedico { get; set; }

        public DateTime InicioPlanOdontologico { get; set; }

        public DateTime BajaPlanOdontologico { get; set; }

        public DateTime Ingreso { get; set; }
        
        public DateTime Vigencia { get; set; }
        
        public string Categoria { get; set; }
        
        public string Titulo { get; set; }
        
        public string Contrato { get; set; }
    }
}
