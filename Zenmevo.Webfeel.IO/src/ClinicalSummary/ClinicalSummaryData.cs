/*
 * Plain property containers with no logic: ClinicalSummaryData groups one patient record with
 * sequences of act, problem and medication records. The problem and medication types each fill two
 * sequences, one patient-level and one act-level. Problem and medication records carry ActID and
 * EntityID strings matching names on the act and patient types, but nothing here makes them line
 * up.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.IO.ClinicalSummary
{
    public class ClinicalSummaryData
    {
        public ClinicalSummaryPatientData Patient { get; set; }
        /// <summary>
        /// The sequences have no default value, so a consumer must handle null as well as empty.
        /// </summary>
        public IEnumerable<ClinicalSummaryActData> Acts { get; set; }
        public IEnumerable<ClinicalSummaryProblemData> PatientProblems { get; set; }
        public IEnumerable<ClinicalSummaryMedicationData> PatientMedications { get; set; }
        /// <summary>
        /// Same type as PatientProblems; only the property it sits in tells the two sets apart.
        /// </summary>
        public IEnumerable<ClinicalSummaryProblemData> ActProblems { get; set; }
        public IEnumerable<ClinicalSummaryMedicationData> ActMedications { get; set; }
    }

    public class ClinicalSummaryPatientData
    {
        public int EntRoleID { get; set; }
        public string EntityID { get; set; }
        public string Names { get; set; }
        public string Surnames { get; set; }
        public DateTime? BirthDate { get; set; }
        public string Sex { get; set; }
        public string ConsolidatedXml { get; set; }
    }

    public class ClinicalSummaryActData
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public string ActTypeDescription { get; set; }
        public string ActTypeSchema { get; set; }
        public string XSDPath { get; set; }
        public DateTime? ActDateFrom { get; set; }
        /// <summary>
        /// Unlike ActDateFrom this is not nullable, so an unset value reads as DateTime.MinValue.
        /// </summary>
        public DateTime LastUpdateDT { get; set; }
        public string XmlData { get; set; }
        public string Professional { get; set; }
    }

    /// <summary>
    /// Holds the same ActID and Professional pair that ClinicalSummaryActData exposes, without the
    /// rest of the act.
    /// </summary>
    public class ClinicalSummaryActProfessionalData
    {
        public string ActID { get; set; }
        public string Professional { get; set; }
    }

    public class ClinicalSummaryProblemData
    {
        public string ActID { get; set; }
        public string EntityID { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public string CodeDescription { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public DateTime? CreationDate { get; set; }
        public int? State { get; set; }
    }

    public class ClinicalSummaryMedicationData
    {
        public string ActID { get; set; }
        public string EntityID { get; set; }
        public decimal? Quantity { get; set; }
        public string Units { get; set; }
        public string Route { get; set; }
        public string Observations { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string Code { get; set; }
        public string StoredDescription { get; set; }
        public string Indications { get; set; }
        public int? State { get; set; }
    }
}
