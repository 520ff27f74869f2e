/*
 * Turns a clinical act's XML payload into a summary entry whose sections and field labels come
 * from the act's XSD schema. Map parses the act XML and looks up schema metadata, which is
 * resolved by file name inside the configured schemas directory and cached per full path for the
 * life of the process. It then walks the XML's leaf elements, grouping them into sections by their
 * top-level ancestor and skipping technical names and schema-hidden elements. Labels come from
 * xs:documentation, preferring Spanish; missing ones are built by humanizing element names. Parse
 * and schema failures never throw: they fall back to empty results and log a warning once per key.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Zenmevo.Webfeel.IO.ClinicalSummary;
using Zenmevo.Webfeel.Models.ClinicalSummary;

namespace Zenmevo.ValdeRix.ClinicalSummary
{
	public class SchemaClinicalSummaryActMapper : IClinicalSummaryActMapper, IClinicalSummaryProfessionalResolver
	{
		/// <summary>
		/// Counts only fields actually added to sections; skipped or empty elements do not use up
		/// the limit.
		/// </summary>
		private const int MaximumFieldsPerAct = 250;
		/// <summary>
		/// Longer values are cut to this many characters, not rejected.
		/// </summary>
		private const int MaximumValueLength = 4000;
		private static readonly ILog Logger = LogManager.GetLogger("ClinicalSummary");
		/// <summary>
		/// Keyed by the schema's full path, shared by every instance; a load that throws adds no
		/// entry, so it is retried on the next act.
		/// </summary>
		private static readonly ConcurrentDictionary<string, SchemaMetadata> SchemaCache
			= new ConcurrentDictionary<string, SchemaMetadata>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Used as a set of warning keys already logged, so each key is written to the log at most
		/// once per process.
		/// </summary>
		private static readonly ConcurrentDictionary<string, byte> LoggedWarnings
			= new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// The closing '&gt;' is optional, so an unterminated tag such as "&lt;font color=red" is
		/// removed too.
		/// </summary>
		private static readonly Regex LegacyMarkupTagRegex = new Regex(
			@"<\s*/?\s*(?:font|span|b|strong|i|em|u|small|big|p|div|br|label)\b[^<>]*>?",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
		/// <summary>
		/// Catches any remaining tag that starts with a letter and is closed by '&gt;'.
		/// </summary>
		private static readonly Regex HtmlTagRegex = new Regex(
			@"<\s*/?\s*[a-z][a-z0-9]*\b[^<>]*>",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);
		private static readonly Regex RepeatedWhitespaceRegex = new Regex(
			@"\s+",
			RegexOptions.CultureInvariant | RegexOptions.Compiled);
		/// <summary>
		/// Only the leaf element's own name is checked against this set, not its ancestors.
		/// </summary>
		private static readonly HashSet<string> TechnicalElementNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"ActID",
			"EntityID",
			"GeneradoPor",
			"mwGUIDprocedimiento",
			"RoleID",
			"TablaConsulta",
			"Tipo_Acto",
			"TareaVisiblePara"
		};

		private readonly HashSet<int> _supportedActTypeIDs;
		private readonly string _schemasPath;

		public SchemaClinicalSummaryActMapper(IEnumerable<int> supportedActTypeIDs, string schemasPath)
		{
			// Null input gives an empty set and non-positive IDs are dropped, so CanMap is then
			// false for them.
			_supportedActTypeIDs = new HashSet<int>((supportedActTypeIDs ?? Enumerable.Empty<int>())
				.Where(actTypeID => actTypeID > 0));
			// Null when the path is blank or invalid; every schema lookup then fails and falls
			// back to empty metadata.
			_schemasPath = NormalizeDirectory(schemasPath);
		}

		public bool CanMap(int actTypeID)
		{
			return _supportedActTypeIDs.Contains(actTypeID);
		}

		/// <summary>
		/// Parses the XML on its own, so Map pays for a second parse. The candidates are tried in
		/// order Terapeuta, UsuarioActual, Profesional, using the first matching element of each
		/// name anywhere in the document; a value of "false" is dropped and the next candidate is
		/// used.
		/// </summary>
		public string GetProfessionalFromXml(string xmlData)
		{
			var document = ParseXml(xmlData);
			if (document?.Root == null) return null;

			return FirstNotEmpty(
				GetDisplayValue(document, "Terapeuta"),
				GetDisplayValue(document, "UsuarioActual"),
				GetDisplayValue(document, "Profesional"));
		}

		public ClinicalSummaryEntry Map(
			ClinicalSummaryActData act,
			IEnumerable<ClinicalSummaryProblem> diagnoses,
			IEnumerable<ClinicalSummaryMedication> medications)
		{
			if (act == null) throw new ArgumentNullException(nameof(act));

			// Invalid or blank XML does not stop mapping: the entry is still built with no
			// sections, and the professional falls back to act.Professional.
			var document = ParseXml(act.XmlData);
			if (document?.Root == null)
			{
				LogWarningOnce(
					"invalid_xml:" + act.ActTypeID,
					$"event=schema_mapper_warning reason=invalid_xml ActTypeID={act.ActTypeID} ActID={act.ActID}");
			}

			var metadata = GetSchemaMetadata(act);
			return new ClinicalSummaryEntry
			{
				ActID = act.ActID,
				ActTypeID = act.ActTypeID,
				Type = FirstNotEmpty(Normalize(act.ActTypeDescription), "ACTO " + act.ActTypeID),
				Date = act.ActDateFrom,
				Professional = FirstNotEmpty(GetProfessionalFromXml(act.XmlData), act.Professional),
				Diagnoses = diagnoses ?? Enumerable.Empty<ClinicalSummaryProblem>(),
				Medications = medications ?? Enumerable.Empty<ClinicalSummaryMedication>(),
				Sections = BuildSections(document, metadata, act)
			};
		}

		/// <summary>
		/// Each leaf element is placed under the direct child of the root that contains it. For
		/// &lt;R&gt;&lt;Examen&gt;&lt;Peso&gt;70&lt;/Peso&gt;&lt;/Examen&gt;&lt;Obs&gt;x&lt;/Obs&gt;&lt;/R&gt;,
		/// Peso goes to an "Examen" section and Obs, a leaf directly under the root, goes to "Datos
		/// clínicos". Sections keep the order in which they first appear.
		/// </summary>
		private IEnumerable<ClinicalSummarySection> BuildSections(
			XDocument xml,
			SchemaMetadata metadata,
			ClinicalSummaryActData act)
		{
			if (xml?.Root == null) return Enumerable.Empty<ClinicalSummarySection>();

			var sections = new List<ClinicalSummarySectionBuilder>();
			var sectionsByName = new Dictionary<string, ClinicalSummarySectionBuilder>(StringComparer.OrdinalIgnoreCase);
			var processedFields = 0;

			// Leaves are visited in document order; the root itself is never visited.
			foreach (var element in xml.Root.Descendants().Where(item => !item.Elements().Any()))
			{
				if (processedFields >= MaximumFieldsPerAct)
				{
					LogWarningOnce(
						"field_limit:" + act.ActTypeID,
						$"event=schema_mapper_warning reason=field_limit ActTypeID={act.ActTypeID} ActID={act.ActID} Limit={MaximumFieldsPerAct}");
					break;
				}

				// A field is hidden when the schema hides its own name or the name of any of its
				// ancestors.
				if (IsTechnical(element.Name.LocalName) || IsHidden(element, metadata))
				{
					continue;
				}

				var value = GetElementValue(element);
				if (value == null) continue;

				var segment = element.AncestorsAndSelf()
					.FirstOrDefault(candidate => candidate.Parent == xml.Root);
				var sectionName = segment != null && segment.Elements().Any()
					? segment.Name.LocalName
					: "Datos clínicos";

				// Section names match case-insensitively, so Examen and EXAMEN share one section.
				if (!sectionsByName.TryGetValue(sectionName, out var section))
				{
					section = new ClinicalSummarySectionBuilder
					{
						Title = GetLabel(metadata, sectionName)
					};
					sectionsByName.Add(sectionName, section);
					sections.Add(section);
				}

				section.Fields.Add(new ClinicalSummaryField
				{
					Label = GetFieldLabel(metadata, element, section.Title),
					Value = value
				});
				processedFields++;
			}

			return sections
				.Where(section => section.Fields.Count > 0)
				.Select(section => new ClinicalSummarySection
				{
					Title = section.Title,
					Fields = section.Fields
				})
				.ToList();
		}

		/// <summary>
		/// XSDPath takes precedence over ActTypeSchema. Every failure returns SchemaMetadata.Empty,
		/// so mapping goes on with humanized labels and nothing hidden.
		/// </summary>
		private SchemaMetadata GetSchemaMetadata(ClinicalSummaryActData act)
		{
			var schemaReference = FirstNotEmpty(act.XSDPath, act.ActTypeSchema);
			if (schemaReference == null)
			{
					LogWarningOnce(
						"schema_reference_missing:" + act.ActTypeID,
						$"event=schema_mapper_warning reason=schema_reference_missing ActTypeID={act.ActTypeID}");
				return SchemaMetadata.Empty;
			}

			// Path methods can throw on malformed references and schema loading can throw on bad
			// XML; both end here.
			try
			{
				var schemaFile = ResolveSchemaFile(schemaReference);
				if (schemaFile == null)
				{
				LogWarningOnce(
					"schema_file_missing:" + act.ActTypeID + ":" + GetSchemaName(schemaReference),
					$"event=schema_mapper_warning reason=schema_file_missing ActTypeID={act.ActTypeID} Schema={GetSchemaName(schemaReference)}");
					return SchemaMetadata.Empty;
				}

				return SchemaCache.GetOrAdd(schemaFile, LoadSchemaMetadata);
			}
			catch (Exception exception)
			{
				LogWarningOnce(
					"schema_read_failed:" + act.ActTypeID + ":" + GetSchemaName(schemaReference),
					$"event=schema_mapper_error reason=schema_read_failed ActTypeID={act.ActTypeID} Schema={GetSchemaName(schemaReference)}",
					exception);
				return SchemaMetadata.Empty;
			}
		}

		/// <summary>
		/// Merges every xs:element declaration from the schema and its includes and imports into a
		/// single case-insensitive map keyed by local name, ignoring namespaces.
		/// </summary>
		private SchemaMetadata LoadSchemaMetadata(string schemaFile)
		{
			var documents = new List<XDocument>();
			var visitedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			LoadSchemaDocuments(schemaFile, visitedFiles, documents);

			var elements = new Dictionary<string, ElementMetadata>(StringComparer.OrdinalIgnoreCase);
			XNamespace xs = "http://www.w3.org/2001/XMLSchema";
			XNamespace xml = XNamespace.Xml;

			foreach (var element in documents.SelectMany(document => document.Descendants(xs + "element")))
			{
				// A ref such as "tns:Peso" is recorded under "Peso".
				var name = FirstNotEmpty(
					Normalize((string)element.Attribute("name")),
					GetReferenceName((string)element.Attribute("ref")));
				if (name == null) continue;

				var annotation = element.Element(xs + "annotation");
				var documentation = annotation?.Elements(xs + "documentation").ToList()
					?? new List<XElement>();
				// Documentation is chosen in the order xml:lang "es-AR", then any language
				// starting with "es", then the first entry.
				var selected = documentation.FirstOrDefault(item =>
						string.Equals((string)item.Attribute(xml + "lang"), "es-AR", StringComparison.OrdinalIgnoreCase))
					?? documentation.FirstOrDefault(item =>
						((string)item.Attribute(xml + "lang"))?.StartsWith("es", StringComparison.OrdinalIgnoreCase) == true)
					?? documentation.FirstOrDefault();

				// The security element is matched by local name in any namespace, anywhere under
				// the annotation.
				var security = annotation?.Descendants()
					.FirstOrDefault(item => string.Equals(item.Name.LocalName, "security", StringComparison.OrdinalIgnoreCase));
				var visible = Normalize((string)security?.Attribute("visible"));
				var mode = Normalize((string)security?.Attribute("displayMode"));
				var hidden = string.Equals(visible, "false", StringComparison.OrdinalIgnoreCase)
					|| mode?.IndexOf("hide", StringComparison.OrdinalIgnoreCase) >= 0;
				var label = NormalizeLegacyText(selected?.Value);

				// When a name is declared more than once, the first non-empty label wins and the
				// element is hidden if any declaration hides it.
				if (!elements.TryGetValue(name, out var metadata))
				{
					elements.Add(name, new ElementMetadata { Label = label, Hidden = hidden });
				}
				else
				{
					metadata.Label = FirstNotEmpty(metadata.Label, label);
					metadata.Hidden |= hidden;
				}
			}

			return new SchemaMetadata(elements);
		}

		/// <summary>
		/// Follows include and import schemaLocation values, resolved against the including file's
		/// directory, and does so recursively. The visited set stops cycles; files outside the
		/// schemas directory or that do not exist are skipped without a warning.
		/// </summary>
		private void LoadSchemaDocuments(string schemaFile, ISet<string> visitedFiles, ICollection<XDocument> documents)
		{
			var fullPath = Path.GetFullPath(schemaFile);
			if (!IsInsideSchemasDirectory(fullPath)
				|| !File.Exists(fullPath)
				|| !visitedFiles.Add(fullPath))
			{
				return;
			}

			var document = XDocument.Load(fullPath, LoadOptions.None);
			documents.Add(document);

			XNamespace xs = "http://www.w3.org/2001/XMLSchema";
			var directory = Path.GetDirectoryName(fullPath);
			foreach (var include in document.Root?.Elements()
				.Where(item => item.Name == xs + "include" || item.Name == xs + "import")
				.Select(item => Normalize((string)item.Attribute("schemaLocation")))
				.Where(location => location != null) ?? Enumerable.Empty<string>())
			{
				LoadSchemaDocuments(
					Path.Combine(directory ?? _schemasPath, include),
					visitedFiles,
					documents);
			}
		}

		private string ResolveSchemaFile(string schemaReference)
		{
			if (_schemasPath == null || schemaReference == null) return null;

			// Only the file name is kept, so a reference like "a/b/Acto.xsd" is looked up as
			// Acto.xsd directly in the schemas directory.
			var fileName = Path.GetFileName(schemaReference);
			if (string.IsNullOrWhiteSpace(fileName)) return null;

			var fullPath = Path.GetFullPath(Path.Combine(_schemasPath, fileName));
			if (!IsInsideSchemasDirectory(fullPath) || !File.Exists(fullPath)) return null;

			return fullPath;
		}

		/// <summary>
		/// Relies on _schemasPath ending in a separator, as NormalizeDirectory ensures.
		/// </summary>
		private bool IsInsideSchemasDirectory(string fullPath)
		{
			return _schemasPath != null
				&& fullPath.StartsWith(_schemasPath, StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsHidden(XElement element, SchemaMetadata metadata)
		{
			return element.AncestorsAndSelf().Any(item => metadata.IsHidden(item.Name.LocalName));
		}

		/// <summary>
		/// Prefers a valueText attribute in any namespace, matched case-insensitively, over the
		/// element text. "false" returns null so the field is left out, and "true" becomes "Sí". A
		/// literal "null" or markup-only text also gives null.
		/// </summary>
		private static string GetElementValue(XElement element)
		{
			var valueText = element.Attributes()
				.FirstOrDefault(attribute => string.Equals(attribute.Name.LocalName, "valueText", StringComparison.OrdinalIgnoreCase));
			var value = FirstNotEmpty(NormalizeLegacyText(valueText?.Value), NormalizeLegacyText(element.Value));

			if (string.Equals(value, "false", StringComparison.OrdinalIgnoreCase)) return null;
			if (string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)) return "Sí";
			return value == null || value.Length <= MaximumValueLength
				? value
				: value.Substring(0, MaximumValueLength);
		}

		private static string GetDisplayValue(XDocument xml, string localName)
		{
			var element = xml.Descendants()
				.FirstOrDefault(item => string.Equals(item.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase));
			return element == null ? null : GetElementValue(element);
		}

		private static string GetLabel(SchemaMetadata metadata, string elementName)
		{
			return FirstNotEmpty(metadata.GetLabel(elementName), Humanize(elementName));
		}

		/// <summary>
		/// Uses the element's own schema label first. Otherwise it uses the parent's label, or the
		/// humanized name when the parent has none. If the parent's label equals the section title,
		/// the field sits directly in the section, so the suffix decides: for example Edema_SN
		/// under a section labeled "Examen físico" becomes "Estado", and X_Det becomes "Detalle".
		/// </summary>
		private static string GetFieldLabel(
			SchemaMetadata metadata,
			XElement element,
			string sectionTitle)
		{
			var elementName = element.Name.LocalName;
			var exactLabel = metadata.GetLabel(elementName);
			if (exactLabel != null) return exactLabel;

			var parentLabel = element.Parent == null ? null : metadata.GetLabel(element.Parent.Name.LocalName);
			if (parentLabel == null) return Humanize(elementName);
			if (!string.Equals(parentLabel, sectionTitle, StringComparison.OrdinalIgnoreCase))
			{
				return parentLabel;
			}

			if (IsDetailField(elementName)) return "Detalle";
			if (IsYesNoField(elementName)) return "Estado";
			return parentLabel;
		}

		private static bool IsDetailField(string elementName)
		{
			return elementName.EndsWith("_Det", StringComparison.OrdinalIgnoreCase)
				|| elementName.EndsWith("_Detalle", StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsYesNoField(string elementName)
		{
			return elementName.EndsWith("_SN", StringComparison.OrdinalIgnoreCase);
		}

		private static bool IsTechnical(string elementName)
		{
			return TechnicalElementNames.Contains(elementName);
		}

		/// <summary>
		/// "presion_arterialMedia" becomes "Presion arterial Media". Runs of '_' or '-' give one
		/// space, and a space is added only at a lower-to-upper change, so "ABCDef" stays whole.
		/// Blank input, or input made only of separators, gives "Datos clínicos".
		/// </summary>
		private static string Humanize(string value)
		{
			var normalized = Normalize(value);
			if (normalized == null) return "Datos clínicos";

			var builder = new StringBuilder();
			for (var index = 0; index < normalized.Length; index++)
			{
				var current = normalized[index];
				if (current == '_' || current == '-')
				{
					if (builder.Length > 0 && builder[builder.Length - 1] != ' ')
					{
						builder.Append(' ');
					}
					continue;
				}

				if (index > 0 && char.IsUpper(current) && char.IsLower(normalized[index - 1]) && builder[builder.Length - 1] != ' ')
				{
					builder.Append(' ');
				}
				builder.Append(current);
			}

			var humanized = builder.ToString().Trim();
			return humanized.Length == 0
				? "Datos clínicos"
				: char.ToUpperInvariant(humanized[0]) + humanized.Substring(1);
		}

		private static string GetReferenceName(string reference)
		{
			var normalized = Normalize(reference);
			if (normalized == null) return null;
			var separatorIndex = normalized.IndexOf(':');
			// A trailing colon, as in "tns:", leaves the value unchanged.
			return separatorIndex < 0 || separatorIndex + 1 >= normalized.Length
				? normalized
				: normalized.Substring(separatorIndex + 1);
		}

		/// <summary>
		/// Malformed XML is swallowed and reported as null, the same as blank input.
		/// </summary>
		private static XDocument ParseXml(string xmlData)
		{
			if (string.IsNullOrWhiteSpace(xmlData)) return null;

			try
			{
				return XDocument.Parse(xmlData, LoadOptions.None);
			}
			catch
			{
				return null;
			}
		}

		private static string NormalizeDirectory(string path)
		{
			var normalized = Normalize(path);
			if (normalized == null) return null;

			try
			{
				var fullPath = Path.GetFullPath(normalized);
				// The trailing separator makes the directory prefix check in
				// IsInsideSchemasDirectory match whole directory names.
				return fullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
					? fullPath
					: fullPath + Path.DirectorySeparatorChar;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns the first non-blank value as given, untrimmed, or null when all are blank.
		/// </summary>
		private static string FirstNotEmpty(params string[] values)
		{
			return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
		}

		/// <summary>
		/// Keys include the act type, and sometimes the schema name, so a problem is logged once
		/// per type rather than once per act; the ActID shown is from the first occurrence.
		/// </summary>
		private static void LogWarningOnce(string key, string message, Exception exception = null)
		{
			if (!LoggedWarnings.TryAdd(key, 0)) return;

			if (exception == null) Logger.Warn(message);
			else Logger.Warn(message, exception);
		}

		private static string GetSchemaName(string schemaReference)
		{
			try
			{
				return Path.GetFileName(schemaReference);
			}
			catch
			{
				return "invalid_schema_reference";
			}
		}

		/// <summary>
		/// "&amp;lt;b&amp;gt;Alta&amp;lt;/b&amp;gt;  médica" becomes "Alta médica": tags are
		/// replaced with spaces, then whitespace is collapsed and trimmed.
		/// </summary>
		private static string NormalizeLegacyText(string value)
		{
			var normalized = Normalize(value);
			if (normalized == null) return null;

			// Entities are decoded before tag removal so encoded markup like "&lt;b&gt;" is
			// stripped too.
			var decoded = WebUtility.HtmlDecode(normalized);
			var withoutLegacyMarkup = LegacyMarkupTagRegex.Replace(decoded, " ");
			var withoutHtml = HtmlTagRegex.Replace(withoutLegacyMarkup, " ");
			return Normalize(RepeatedWhitespaceRegex.Replace(withoutHtml, " "));
		}

		/// <summary>
		/// Trims the value; blank input or the literal "null" in any case gives null.
		/// </summary>
		private static string Normalize(string value)
		{
			if (string.IsNullOrWhiteSpace(value)) return null;

			var normalized = value.Trim();
			return string.Equals(normalized, "null", StringComparison.OrdinalIgnoreCase)
				? null
				: normalized;
		}

		/// <summary>
		/// Collects fields while a section is being built; the Fields list is passed as-is to the
		/// resulting section.
		/// </summary>
		private sealed class ClinicalSummarySectionBuilder
		{
			public string Title { get; set; }
			public IList<ClinicalSummaryField> Fields { get; } = new List<ClinicalSummaryField>();
		}

		private sealed class SchemaMetadata
		{
			/// <summary>
			/// Shared fallback with no elements: GetLabel returns null and IsHidden returns false
			/// for every name.
			/// </summary>
			public static readonly SchemaMetadata Empty = new SchemaMetadata(
				new Dictionary<string, ElementMetadata>(StringComparer.OrdinalIgnoreCase));

			private readonly IDictionary<string, ElementMetadata> _elements;

			public SchemaMetadata(IDictionary<string, ElementMetadata> elements)
			{
				_elements = elements;
			}

			public string GetLabel(string elementName)
			{
				return _elements.TryGetValue(elementName, out var metadata) ? metadata.Label : null;
			}

			public bool IsHidden(string elementName)
			{
				return _elements.TryGetValue(elementName, out var metadata) && metadata.Hidden;
			}
		}

		/// <summary>
		/// Mutated only while declarations are merged in LoadSchemaMetadata.
		/// </summary>
		private sealed class ElementMetadata
		{
			public string Label { get; set; }
			public bool Hidden { get; set; }
		}
	}
}
