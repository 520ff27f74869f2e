/*
 * Describes a request to open a new case, made up of the procedure, the location, the patients,
 * the participating professionals, a scheduled date and the prescribing professional.
 * Participations defaults to an empty sequence, but Patients has no default and is null until set.
 * Each participation combines a type (a description plus an integer role), a professional
 * identified by ID type and value, and an attestation holding a signature string. Patients and the
 * prescribing professional can carry external references that hold a role ID as a string.
 */
using Zenmevo.Webfeel.Models.Models;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Zenmevo.Webfeel.Models.CID
{
    public class CIDNewCaseRequestDTO
    {
        public string ProcedureId { get; set; }
        public string LocationId { get; set; }
        public IEnumerable<CIDPatientDTO> Patients { get; set; }
        public IEnumerable<CIDParticipationDTO> Participations { get; set; } = Enumerable.Empty<CIDParticipationDTO>();
        public DateTime ScheduledDate { get; set; }
        public string organizationId { get; set; }
        public CIDPrescribingProfessionalDTO PrescribingProfessional { get; set; }
    }

    public class CIDPatientDTO
    {
        public string PatientId { get; set; }
        public string Names { get; set; }
        public string Surnames { get; set; }
        public System.DateTime DOB { get; set; }
        public string Sex { get; set; }
        public string DocumentType { get; set; }
        public string DocumentNumber { get; set; }
        public string CoverageID { get; set; }
        public string CoverageDescription { get; set; }
        public string PlanID { get; set; }
        public string PlanDescription { get; set; }
        public string AffiliateNumber { get; set; }
        /// <summary>
        /// A plain flag set per patient. Nothing here stops several patients in Patients from being
        /// marked responsible, or none.
        /// </summary>
        public bool isResponsible { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// This list has no default, so it is null unless assigned.
        /// </summary>
        public List<PreexistingCondition> PreexistingConditions { get; set; }
        public string Cuit { get; set; }
        /// <summary>
        /// Explicitly null by default, so readers must check it before dereferencing.
        /// </summary>
        public CIDExternalReferencesDTO ExternalReferences { get; set; } = null;
    }

    public class CIDParticipationDTO
    {
        public string ParticipationId { get; set; }
        public CIDParticipationTypeDTO ParticipationType { get; set; }
        public CIDProfessionalDTO Professional { get; set; }
        public CIDAttestationDTO Attestation { get; set; }
    }

    public class CIDParticipationTypeDTO
    {
        public string Description { get; set; }
        /// <summary>
        /// Role is a bare int. Its meaning is not fixed by this type.
        /// </summary>
        public int Role { get; set; }
    }

    public class CIDProfessionalDTO
    {
        public string Surnames { get; set; }
        public string Names { get; set; }
        public string IdType { get; set; }
        public string IdValue { get; set; }
    }

    public class CIDAttestationDTO
    {
        /// <summary>
        /// DigitizedSignature is held as a string.
        /// </summary>
        public string DigitizedSignature { get; set; }
    }

    public class CIDExternalReferencesDTO
    {
        public string WebfeelEntRoleId { get; set; }
    }

    public class CIDPrescribingProfessionalDTO
    {
        public string Cuit { get; set; }
        /// <summary>
        /// ExternalReferences has no default and is null unless assigned.
        /// </summary>
        public CIDExternalReferencesDTO ExternalReferences {get; set;}
    }
}
