/*
 * Builds a patient's clinical summary at a generation time from four parts: the patient's details,
 * a list of relevant items, a list of medications, and a list of entries. Each entry describes one
 * act, with its type, date, professional, reason, clinical exam, assessment, diagnoses,
 * medications, plan, requested studies and next control. An entry can also carry titled sections
 * of label and value pairs for any other content. Most clinical measurements are stored as
 * strings, and dates are nullable. Problems, relevant items and medications each pair a nullable
 * numeric state with a separate state description.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.ClinicalSummary
{
    public class ClinicalSummary
    {
        /// <summary>
        /// This is the summary-level patient ID. ClinicalSummaryPatient carries its own EntRoleID,
        /// and nothing here enforces that the two match.
        /// </summary>
        public int PatientEntRoleID { get; set; }
        public DateTime GeneratedAt { get; set; }
        public ClinicalSummaryPatient Patient { get; set; }
        /// <summary>
        /// None of these sequences has a default, so each is null unless assigned.
        /// </summary>
        public IEnumerable<ClinicalSummaryRelevant> Relevants { get; set; }
        public IEnumerable<ClinicalSummaryMedication> Medications { get; set; }
        public IEnumerable<ClinicalSummaryEntry> Entries { get; set; }
    }

    public class ClinicalSummaryPatient
    {
        public int EntRoleID { get; set; }
        public string EntityID { get; set; }
        public string Names { get; set; }
        public string Surnames { get; set; }
        public DateTime? BirthDate { get; set; }
        public int? Age { get; set; }
        public string Sex { get; set; }
    }

    public class ClinicalSummaryEntry
    {
        public string ActID { get; set; }
        public int ActTypeID { get; set; }
        public string Type { get; set; }
        public DateTime? Date { get; set; }
        public string Professional { get; set; }
        public string Reason { get; set; }
        public ClinicalSummaryExam ClinicalExam { get; set; }
        public string Assessment { get; set; }
        public IEnumerable<ClinicalSummaryProblem> Diagnoses { get; set; }
        public IEnumerable<ClinicalSummaryMedication> Medications { get; set; }
        public string Plan { get; set; }
        public string RequestedStudies { get; set; }
        public ClinicalSummaryNextControl NextControl { get; set; }
        /// <summary>
        /// Sections lets an entry carry content that has no dedicated property, as ordered label
        /// and value pairs.
        /// </summary>
        public IEnumerable<ClinicalSummarySection> Sections { get; set; }
    }

    public class ClinicalSummarySection
    {
        public string Title { get; set; }
        public IEnumerable<ClinicalSummaryField> Fields { get; set; }
    }

    public class ClinicalSummaryField
    {
        public string Label { get; set; }
        public string Value { get; set; }
    }

    public class ClinicalSummaryExam
    {
        /// <summary>
        /// Every exam value is a string, so units and number formats are not checked here.
        /// BodyMassIndex is stored rather than computed from Weight and Height.
        /// </summary>
        public string Weight { get; set; }
        public string Height { get; set; }
        public string BodyMassIndex { get; set; }
        public string Pulse { get; set; }
        /// <summary>
        /// Pulse and HeartRate are separate fields, and neither is derived from the other.
        /// </summary>
        public string HeartRate { get; set; }
        public string SystolicPressure { get; set; }
        public string DiastolicPressure { get; set; }
        public string PressurePosition { get; set; }
        public string Observations { get; set; }
        public string PreviousStudies { get; set; }
        public string Hospitalizations { get; set; }
    }

    public class ClinicalSummaryProblem
    {
        public string EntityID { get; set; }
        public string Description { get; set; }
        public string Code { get; set; }
        public string CodeDescription { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        /// <summary>
        /// State and StateDescription are set independently, so nothing keeps the description in
        /// line with the code.
        /// </summary>
        public int? State { get; set; }
        public string StateDescription { get; set; }
    }

    public class ClinicalSummaryRelevant
    {
        public string ID { get; set; }
        public string Source { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Value and ValueText are both strings and can be set independently.
        /// </summary>
        public string Value { get; set; }
        public string ValueText { get; set; }
        public string CodeDescription { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string ActID { get; set; }
        public int? State { get; set; }
        public string StateDescription { get; set; }
    }

    public class ClinicalSummaryMedication
    {
        public string EntityID { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        /// <summary>
        /// Quantity is a nullable decimal, and Units holds its unit as free text.
        /// </summary>
        public decimal? Quantity { get; set; }
        public string Units { get; set; }
        public string Route { get; set; }
        public string Observations { get; set; }
        public string Indications { get; set; }
        public int? State { get; set; }
        public string StateDescription { get; set; }
    }

    public class ClinicalSummaryNextControl
    {
        /// <summary>
        /// Amount is a string, not a number. Unit names its time unit as free text.
        /// </summary>
        public string Amount { get; set; }
        public string Unit { get; set; }
        public string Observations { get; set; }
    }
}
