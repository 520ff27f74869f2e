using System.Collections.Generic;
using Zenmevo.NoPos.Models.Entities;

namespace Zenmevo.NoPos.Models.Persons
{
    /// <summary>
    /// Contiene datos identificatorios paciente.
    /// Contactos y cobertura de salud
    /// </summary>
    public class Patient : Person
    {
        /// <summary>
        /// Built lazily by ToPatient, so each enumeration re-runs the conversion from the source
        /// coverages.
        /// </summary>
        public IEnumerable<PatientCoverage> Coverages { get; set; }
    }

    /// <summary>
    /// Cobertura médica primaria del paciente
    /// Expuesta por paciente
    /// </summary>
    public class PatientCoverage
    {
        /// <summary>
        /// Coverage and plan are kept apart because a coverage may offer several plans.
        /// </summary>
        public HealthCoverage Coverage { get; set; }
        public HealthPlan Plan { get; set; }

        /// <summary>
        /// Número de afiliado
        /// </summary>
        public string AffiliateNumber { get; set; }

        /// <summary>
        /// Indica si(true) el paciente es el titular de la cobertura
        /// y no se halla adherido a la cuenta del sujeto titular
        /// </summary>
        public bool? IsHolder { get; set; }
    }
}
