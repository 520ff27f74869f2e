/*
 * Builds a ClinicalSummaryEntry for consultation acts from the act's stored XML plus diagnoses and
 * medications supplied by the caller. CanMap limits the mapper to four act type IDs. Map parses
 * the XML once into a flat, case-insensitive index of element local names and reads each field
 * from it, grouping vitals into an exam and follow-up fields into a next-control object. Empty or
 * unparseable XML yields an empty index, so every XML-derived field comes back null and
 * Professional falls back to the act's own value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Zenmevo.ValdeRix.ClinicalSummary;
using Zenmevo.Webfeel.IO.ClinicalSummary;
using Zenmevo.Webfeel.Models.ClinicalSummary;

namespace Zenmevo.ValdeRix.ClinicalSummary {
    public class ConsultationClinicalSummaryActMapper : IClinicalSummaryActMapper, IClinicalSummaryProfessionalResolver {
        /// <summary>
        /// Must stay in step with the cases in GetTypeDescription. An ID added here but not there
        /// gets the act's own type description.
        /// </summary>
        private static readonly HashSet<int> SupportedConsultationActTypeIDs = new HashSet<int> {
            10634,
            10636,
            10638,
            10653
        };

        public bool CanMap(int actTypeID) {
            return SupportedConsultationActTypeIDs.Contains(actTypeID);
        }

        /// <summary>
        /// Static, so callers without an instance can read the professional, and the explicit
        /// interface member below delegates here. Returns null when the XML is blank, invalid or
        /// has no filled UsuarioActual.
        /// </summary>
        public static string GetProfessionalFromXml(string xmlData) {
            IDictionary<string, XElement> elements = IndexElements(ParseXml(xmlData));
            return GetDisplayValue(elements, "UsuarioActual");
        }

        string IClinicalSummaryProfessionalResolver.GetProfessionalFromXml(string xmlData) {
            return GetProfessionalFromXml(xmlData);
        }

        public ClinicalSummaryEntry Map(ClinicalSummaryActData act, IEnumerable<ClinicalSummaryProblem> diagnoses, IEnumerable<ClinicalSummaryMedication> medications) {
            // A null act is rejected, while null diagnoses or medications become empty sequences,
            // so the entry never holds null collections.
            if (act == null)
                throw new ArgumentNullException(nameof(act));

            IDictionary<string, XElement> elements = IndexElements(ParseXml(act.XmlData));
            ClinicalSummaryExam exam = BuildExam(elements);
            ClinicalSummaryNextControl nextControl = BuildNextControl(elements);

            return new ClinicalSummaryEntry {
                ActID = act.ActID,
                ActTypeID = act.ActTypeID,
                Type = GetTypeDescription(act.ActTypeID, act.ActTypeDescription),
                Date = act.ActDateFrom,
                Professional = FirstNotEmpty(GetDisplayValue(elements, "UsuarioActual"), act.Professional),
                Reason = GetValue(elements, "MOTIVO_CONSULTA_Det"),
                ClinicalExam = exam,
                Assessment = GetValue(elements, "AssesmentObs"),
                Diagnoses = diagnoses ?? Enumerable.Empty<ClinicalSummaryProblem>(),
                Medications = medications ?? Enumerable.Empty<ClinicalSummaryMedication>(),
                Plan = GetValue(elements, "PlanObs"),
                RequestedStudies = GetValue(elements, "EstudiosSolicitados"),
                NextControl = nextControl
            };
        }

        private static ClinicalSummaryExam BuildExam(IDictionary<string, XElement> elements) {
            ClinicalSummaryExam exam = new ClinicalSummaryExam {
                Weight = GetValue(elements, "Peso"),
                Height = GetValue(elements, "Talla"),
                BodyMassIndex = GetValue(elements, "BMI"),
                Pulse = GetValue(elements, "Pulso"),
                HeartRate = GetValue(elements, "FC"),
                SystolicPressure = GetValue(elements, "Sistolica"),
                DiastolicPressure = GetValue(elements, "Diastolica"),
                PressurePosition = GetDisplayValue(elements, "Presion_Posicion"),
                Observations = GetValue(elements, "ExamenClinico_Det"),
                PreviousStudies = GetValue(elements, "EstudiosAnteriores_Det"),
                Hospitalizations = JoinNonEmpty(
                    GetDisplayValue(elements, "Internaciones_SN"),
                    GetValue(elements, "Internaciones_Memo"),
                    PrefixIfPresent("Fechas: ", GetValue(elements, "Internaciones_Date")))
            };

            // An exam with no field filled is reported as null rather than as an empty object.
            return HasAnyValue(exam) ? exam : null;
        }

        private static ClinicalSummaryNextControl BuildNextControl(IDictionary<string, XElement> elements) {
            ClinicalSummaryNextControl nextControl = new ClinicalSummaryNextControl {
                Amount = GetDisplayValue(elements, "ProximaConsulta_Numero"),
                Unit = GetDisplayValue(elements, "Retorno_Unidad"),
                Observations = GetValue(elements, "ProximaConsulta_Obs")
            };

            // As with the exam, no filled field means no next-control object.
            return !string.IsNullOrWhiteSpace(nextControl.Amount)
                   || !string.IsNullOrWhiteSpace(nextControl.Unit)
                   || !string.IsNullOrWhiteSpace(nextControl.Observations)
                ? nextControl
                : null;
        }

        /// <summary>
        /// Lists every property BuildExam sets. A new exam field not added here would be dropped
        /// whenever it is the only one filled.
        /// </summary>
        private static bool HasAnyValue(ClinicalSummaryExam exam) {
            return exam != null
                   && (!string.IsNullOrWhiteSpace(exam.Weight)
                       || !string.IsNullOrWhiteSpace(exam.Height)
                       || !string.IsNullOrWhiteSpace(exam.BodyMassIndex)
                       || !string.IsNullOrWhiteSpace(exam.Pulse)
                       || !string.IsNullOrWhiteSpace(exam.HeartRate)
                       || !string.IsNullOrWhiteSpace(exam.SystolicPressure)
                       || !string.IsNullOrWhiteSpace(exam.DiastolicPressure)
                       || !string.IsNullOrWhiteSpace(exam.PressurePosition)
                       || !string.IsNullOrWhiteSpace(exam.Observations)
                       || !string.IsNullOrWhiteSpace(exam.PreviousStudies)
                       || !string.IsNullOrWhiteSpace(exam.Hospitalizations));
        }

        private static string GetTypeDescription(int actTypeID, string fallback) {
            switch (actTypeID) {
                case 10634:
                    return "CONSULTA";
                case 10636:
                case 10638:
                    return "TELECONSULTA";
                case 10653:
                    return "CONSULTA PRESENCIAL";
            }

            // Unknown IDs use the caller's description, trimmed, or null if it is blank or the
            // word null.
            return Normalize(fallback);
        }

        private static XDocument ParseXml(string xml) {
            if (string.IsNullOrWhiteSpace(xml))
                return null;

            try {
                return XDocument.Parse(xml);
            } catch {
                return null;
            }
        }

        private static IDictionary<string, XElement> IndexElements(XDocument xml) {
            Dictionary<string, XElement> values = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            if (xml == null)
                return values;

            // Descendants includes the root and walks the whole tree in document order. When a
            // local name appears more than once anywhere, only its first occurrence is indexed,
            // with namespaces ignored and case-insensitive lookups.
            foreach (XElement element in xml.Descendants()) {
                string localName = element.Name.LocalName;
                if (!values.ContainsKey(localName))
                    values.Add(localName, element);
            }

            return values;
        }

        private static string GetValue(IDictionary<string, XElement> elements, string localName) {
            XElement element = FindElement(elements, localName);
            // XElement.Value concatenates all descendant text, so an element with children yields
            // their combined text.
            return Normalize(element?.Value);
        }

        private static string GetDisplayValue(IDictionary<string, XElement> elements, string localName) {
            XElement element = FindElement(elements, localName);
            // A filled valueText attribute beats the element's own text. An element with
            // valueText="Sentado" and text 2 gives Sentado; without the attribute it gives 2.
            return FirstNotEmpty(
                Normalize(element?.Attribute("valueText")?.Value),
                Normalize(element?.Value));
        }

        private static XElement FindElement(IDictionary<string, XElement> elements, string localName) {
            return elements != null && localName != null && elements.TryGetValue(localName, out XElement element)
                ? element
                : null;
        }

        private static string FirstNotEmpty(params string[] values) {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        private static string JoinNonEmpty(params string[] values) {
            string[] filteredValues = values?.Where(value => !string.IsNullOrWhiteSpace(value)).ToArray();
            // Returns null instead of an empty string when no part has text.
            return filteredValues != null && filteredValues.Length > 0 ? string.Join(". ", filteredValues) : null;
        }

        private static string PrefixIfPresent(string prefix, string value) {
            // Callers pass already normalized text, so a missing value skips the prefix entirely
            // instead of producing a bare "Fechas: ".
            return string.IsNullOrWhiteSpace(value) ? null : prefix + value;
        }

        /// <summary>
        /// Follows the same rule as the parser's Normalize: trim, and treat blank text or the word
        /// null in any case as absent.
        /// </summary>
        private static string Normalize(string value) {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string normalized = value.Trim();
            return string.Equals(normalized, "null", StringComparison.OrdinalIgnoreCase) ? null : normalized;
        }
    }
}
