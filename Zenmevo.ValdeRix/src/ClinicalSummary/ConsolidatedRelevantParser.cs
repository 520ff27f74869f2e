/*
 * Turns a consolidated XML string into ClinicalSummaryRelevant records. Parse tries every element
 * that has child elements as a row. Map reads that row's direct children by local name and drops
 * rows that lack a usable Code or NewValue or fail the optional Filter. The helpers normalize text
 * and parse dates. Blank or malformed XML yields an empty sequence instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Zenmevo.Webfeel.Models.ClinicalSummary;

namespace Zenmevo.ValdeRix.ClinicalSummary {
    public static class ConsolidatedRelevantParser {
        /// <summary>
        /// ParseDate tries this culture first, so day-first dates are read before the invariant,
        /// month-first fallback gets a chance.
        /// </summary>
        private static readonly CultureInfo ArgentineCulture = new CultureInfo("es-AR");

        public static IEnumerable<ClinicalSummaryRelevant> Parse(string consolidatedXml) {
            if (string.IsNullOrWhiteSpace(consolidatedXml))
                return Enumerable.Empty<ClinicalSummaryRelevant>();

            try {
                XDocument document = XDocument.Parse(consolidatedXml);

                // The root and any wrapper elements are tried as rows too. They drop out in Map
                // when their direct children lack Code or NewValue. ToList materializes the result
                // inside the try.
                return document.Descendants()
                    .Where(element => element.HasElements)
                    .Select(Map)
                    .Where(relevant => relevant != null)
                    .ToList();
            } catch (XmlException) {
                return Enumerable.Empty<ClinicalSummaryRelevant>();
            }
        }

        private static ClinicalSummaryRelevant Map(XElement row) {
            IDictionary<string, string> values = IndexChildValues(row);

            if (!values.TryGetValue("Code", out string rawCode) || !values.TryGetValue("NewValue", out string rawNewValue))
                return null;

            string code = Normalize(rawCode);
            string newValue = Normalize(rawNewValue);

            // Normalize turns blank text or the literal word null into null, so such a Code or
            // NewValue drops the row just like a missing child.
            if (code == null || newValue == null || !MatchesFilter(newValue, ChildValue(values, "Filter")))
                return null;

            // Label wins over Descrip, and code is the last fallback. Code is non-null here, so
            // Description is never null.
            string description = FirstNotEmpty(
                Normalize(ChildValue(values, "Label")),
                Normalize(ChildValue(values, "Descrip")),
                code);

            // A NewValue of true, in any case, leaves both Value and ValueText null. Any other
            // value falls back to itself for ValueText when NewValueText is absent.
            bool isText = string.Equals(newValue, "true", StringComparison.OrdinalIgnoreCase);
            string actId = Normalize(ChildValue(values, "ActID"));

            // ActID 55 with Code HTA gives 55:HTA, and a missing ActID gives consolidated:HTA.
            // Rows sharing an act and a code therefore share an ID.
            return new ClinicalSummaryRelevant {
                ID = FirstNotEmpty(actId, "consolidated") + ":" + code,
                Source = "Consolidated",
                Code = code,
                Description = description,
                Value = isText ? null : newValue,
                ValueText = isText ? null : FirstNotEmpty(Normalize(ChildValue(values, "NewValueText")), newValue),
                DateFrom = ParseDate(ChildValue(values, "DateFrom")),
                ActID = actId
            };
        }

        /// <summary>
        /// The filter "Si; No" with NewValue "no" splits into Si and No after trimming and matches
        /// case-insensitively. A missing filter accepts everything, but a filter made only of
        /// semicolons leaves no entries and rejects every value.
        /// </summary>
        private static bool MatchesFilter(string newValue, string filter) {
            string normalizedFilter = Normalize(filter);

            if (normalizedFilter == null)
                return true;

            return normalizedFilter
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(Normalize)
                .Where(value => value != null)
                .Any(value => string.Equals(value, newValue, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only direct children are indexed, keyed case-insensitively by local name so namespaces
        /// are ignored. When a name repeats, the first child wins.
        /// </summary>
        private static IDictionary<string, string> IndexChildValues(XElement element) {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (XElement child in element.Elements()) {
                string name = child.Name.LocalName;

                if (!values.ContainsKey(name))
                    values.Add(name, child.Value);
            }

            return values;
        }

        private static string ChildValue(IDictionary<string, string> values, string localName) {
            return values != null && values.TryGetValue(localName, out string value) ? value : null;
        }

        private static DateTime? ParseDate(string value) {
            // If Argentine parsing fails, the invariant culture gets a second try with
            // RoundtripKind, so ISO strings keep their UTC or local kind. Blank or unparseable
            // input gives null.
            if (Normalize(value) is string normalized && DateTime.TryParse(normalized, ArgentineCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime parsedArgentine))
                return parsedArgentine;

            if (Normalize(value) is string normalizedValue && DateTime.TryParse(normalizedValue, CultureInfo.InvariantCulture, DateTimeStyles.AllowLeadingWhite | DateTimeStyles.AllowInnerWhite | DateTimeStyles.AllowTrailingWhite | DateTimeStyles.RoundtripKind, out DateTime parsedInvariant))
                return parsedInvariant;

            return null;
        }

        private static string FirstNotEmpty(params string[] values) {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Trims, and treats blank text or the word null in any case as absent, so serialized nulls
        /// never reach the output.
        /// </summary>
        private static string Normalize(string value) {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            string normalized = value.Trim();
            return string.Equals(normalized, "null", StringComparison.OrdinalIgnoreCase) ? null : normalized;
        }
    }
}
