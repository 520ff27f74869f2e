/*
 * Builds a patient's clinical summary by loading raw rows through ClinicalSummaryRepository and
 * shaping them into a patient, relevants, medications and per-act entries. The constructor fixes
 * the ordered list of act mappers and whether schema mapping is enabled. Get validates its input
 * and fetches the data, then starts the professional-fallback and medication-catalog lookups. It
 * builds the relevants and the per-act problem groups before awaiting both lookups, then maps
 * medications and acts. Each act goes to the first mapper whose CanMap accepts its type, and the
 * entries and relevants are sorted newest first. Most text fields pass through Normalize, so blank
 * values and the literal "null" become null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.ClinicalSummary;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ClinicalSummary
{
    /// <summary>
    /// Application service that coordinates clinical summary retrieval, mapping and formatting.
    /// </summary>
    public class ClinicalSummaryService
    {
        /// <summary>
        /// Limit on distinct requested act types, checked after duplicates are removed and after
        /// the default list has replaced an empty request.
        /// </summary>
        private const int MaximumRequestedActTypeIDs = 100;

        /// <summary>
        /// The default act type identifiers used by the exposed clinical summary endpoint.
        /// </summary>
        public static IReadOnlyCollection<int> DefaultActTypeIDs { get; } = Array.AsReadOnly(
            new[] { 10634, 10636, 10638, 10653 });

        /// <summary>
        /// Shared by every Get call and built once by the constructor from the contexts and
        /// collation settings passed in.
        /// </summary>
        private readonly ClinicalSummaryRepository _repository;
        /// <summary>
        /// Ordered list: the consultation mapper is always first and the schema mapper, when
        /// present, is second, so FindMapper gives the consultation mapper priority for any type
        /// both accept.
        /// </summary>
        private readonly IEnumerable<IClinicalSummaryActMapper> _actMappers;
        /// <summary>
        /// True only when at least one positive schema act type was supplied; it is passed to the
        /// repository on every Get.
        /// </summary>
        private readonly bool _schemaMapperEnabled;

        /// <summary>
        /// Initializes a new instance using Webfeel and default pharmacological manual contexts.
        /// </summary>
        public ClinicalSummaryService(
            DBContext webfeelContext,
            DBContext pharmacologicalManualContext = null,
            bool useCollate = false,
            string collateName = null)
            : this(
                webfeelContext,
                pharmacologicalManualContext,
                schemaMapperActTypeIDs: null,
                schemasPath: null,
                useCollate: useCollate,
                collateName: collateName)
        {
        }

        /// <summary>
        /// Initializes a new instance enabling schema-driven mapping for selected act types.
        /// Default per-act mapping remains independent from the external schema XML files.
        /// </summary>
        public ClinicalSummaryService(
            DBContext webfeelContext,
            DBContext pharmacologicalManualContext,
            IEnumerable<int> schemaMapperActTypeIDs,
            string schemasPath)
            : this(
                webfeelContext,
                pharmacologicalManualContext,
                schemaMapperActTypeIDs,
                schemasPath,
                useCollate: false,
                collateName: null)
        {
        }

        /// <summary>
        /// Initializes a new instance enabling schema-driven mapping for selected act types.
        /// </summary>
        public ClinicalSummaryService(
            DBContext webfeelContext,
            DBContext pharmacologicalManualContext,
            IEnumerable<int> schemaMapperActTypeIDs,
            string schemasPath,
            bool useCollate,
            string collateName)
        {
            // Every constructor overload ends here; the shorter ones pass null schema settings or
            // the default collation settings.
            _repository = new ClinicalSummaryRepository(
                webfeelContext,
                pharmacologicalManualContext,
                useCollate,
                collateName);

            // The consultation mapper is added unconditionally, so every instance can map the act
            // types that mapper accepts even without schema settings.
            var mappers = new List<IClinicalSummaryActMapper> { new ConsultationClinicalSummaryActMapper() };
            // Null input counts as empty, zero and negative IDs are dropped and duplicates are
            // removed; for example { 5, 0, 5, -2 } becomes { 5 }.
            var requestedSchemaActTypeIDs = (schemaMapperActTypeIDs ?? Enumerable.Empty<int>())
                .Where(actTypeID => actTypeID > 0)
                .Distinct()
                .ToArray();

            // schemasPath is handed on only when a schema mapper is created; with no usable IDs it
            // is ignored.
            if (requestedSchemaActTypeIDs.Length > 0)
            {
                mappers.Add(new SchemaClinicalSummaryActMapper(requestedSchemaActTypeIDs, schemasPath));
            }

            _actMappers = mappers;
            // Derived from the same filtered array as the mapper list, so this flag and the
            // presence of the schema mapper always agree.
            _schemaMapperEnabled = requestedSchemaActTypeIDs.Length > 0;
        }

        /// <summary>
        /// Pairs a mapped relevant with the keys used to sort and deduplicate it; relevants from
        /// the consolidated XML leave TieBreakerDate null.
        /// </summary>
        private sealed class RelevantSortItem
        {
            public ClinicalSummaryRelevant Relevant { get; set; }
            public DateTime? DateFrom { get; set; }
            /// <summary>
            /// For problems this is the normalized creation date, used to pick the newest of
            /// duplicate problems and to order relevants that share a DateFrom.
            /// </summary>
            public DateTime? TieBreakerDate { get; set; }
            /// <summary>
            /// Numeric form of the source identifier, or null when it is not a whole number, in
            /// which case TieBreakerText decides.
            /// </summary>
            public long? TieBreakerID { get; set; }
            public string TieBreakerText { get; set; }
        }

        /// <summary>
        /// Gets the clinical summary for one patient and the requested act types.
        /// </summary>
        /// <param name="patientEntRoleID">Identifier of the patient role.</param>
        /// <param name="actTypeIDs">Explicit act types to include. Defaults to the curated allow-list.</param>
        /// <param name="dateFrom">Optional lower bound evaluated against consultation act dates.</param>
        /// <param name="dateTo">Optional upper bound evaluated against consultation act dates.</param>
        /// <returns>The clinical summary, or null when the patient does not exist.</returns>
        public async Task<Models.ClinicalSummary.ClinicalSummary> Get(
            int patientEntRoleID,
            IEnumerable<int> actTypeIDs,
            DateTime? dateFrom = null,
            DateTime? dateTo = null)
        {
            // Non-positive patient identifiers are rejected before any data access.
            if (patientEntRoleID <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(patientEntRoleID));
            }

            // Only the date parts are compared, so a dateFrom later in the day than a dateTo on
            // the same day is accepted.
            if (dateFrom.HasValue && dateTo.HasValue && dateFrom.Value.Date > dateTo.Value.Date)
            {
                throw new ArgumentException("dateFrom cannot be later than dateTo.");
            }

            // Throws for invalid or unsupported act types; a null or empty list becomes
            // DefaultActTypeIDs.
            int[] validatedActTypeIDs = ValidateActTypeIDs(actTypeIDs);

            var data = await _repository
                .Get(patientEntRoleID, validatedActTypeIDs, dateFrom, dateTo, _schemaMapperEnabled)
                .ConfigureAwait(false);
            // A missing result or a missing patient row yields null rather than an empty summary.
            if (data?.Patient == null) return null;

            // Materialized because the acts are enumerated to collect fallback IDs, then updated
            // in place by ApplyProfessionalFallbacks, then mapped, and all three steps must see
            // the same objects.
            var acts = (data.Acts ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryActData>()).ToList();
            // Started without awaiting, so it is in progress while the relevants and per-act
            // problems are built; it is awaited after the catalog task.
            Task<IDictionary<string, string>> professionalFallbackTask =
                _repository.GetProfessionals(GetActIDsRequiringProfessionalFallback(acts));

            // Codes from both patient-level and act-level medications go into a single catalog
            // lookup; the raw codes are passed here, while the later lookups use the normalized
            // code.
            var medicationCodes = (data.PatientMedications ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryMedicationData>())
                .Concat(data.ActMedications ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryMedicationData>())
                .Select(medication => medication.Code);
            Task<IDictionary<string, MedicamentCatalog>> medicationCatalogTask =
                _repository.GetMedicationCatalog(medicationCodes);

            // Patient-level problems feed only the relevants list; act-level problems are grouped
            // separately below.
            var patientProblems = (data.PatientProblems ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryProblemData>()).ToList();

            // Consolidated-XML relevants and deduplicated patient problems are merged and ordered
            // by DateFrom, newest first. In each descending step a null key sorts after every
            // value, so undated items go last. Creation date, numeric ID and ID text then break
            // ties in that order.
            var relevants = MapConsolidatedRelevantSortItems(data.Patient.ConsolidatedXml)
                .Concat(MapProblemRelevantSortItems(patientProblems))
                .OrderByDescending(item => item.DateFrom)
                .ThenByDescending(item => item.TieBreakerDate)
                .ThenByDescending(item => item.TieBreakerID)
                .ThenByDescending(item => item.TieBreakerText)
                .Select(item => item.Relevant)
                .ToList();

            // Problems without an act ID are dropped; grouping and lookup ignore case, so "a1" and
            // "A1" fall into one group.
            var problemsByAct = (data.ActProblems ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryProblemData>())
                .Where(problem => !string.IsNullOrWhiteSpace(problem.ActID))
                .GroupBy(problem => problem.ActID, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(MapProblem).ToList(),
                    StringComparer.OrdinalIgnoreCase);

            // Both lookups must finish before medications are mapped and before acts are mapped,
            // because act mapping uses the acts after the fallback has filled in Professional.
            IDictionary<string, MedicamentCatalog> medicationCatalog =
                await medicationCatalogTask.ConfigureAwait(false);
            IDictionary<string, string> professionalFallbacks =
                await professionalFallbackTask.ConfigureAwait(false);
            // Fills in Professional only on acts whose value is still blank; acts that already
            // have a value keep it.
            ApplyProfessionalFallbacks(acts, professionalFallbacks);

            // Patient-level medications use the commercial description format and always get the
            // "Activo" state label.
            var medications = (data.PatientMedications ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryMedicationData>())
                .Select(medication => MapPatientMedication(medication, medicationCatalog))
                .ToList();

            // Act-level medications use the active ingredient description and are grouped by act
            // ID case-insensitively; rows without an act ID are dropped.
            var medicationsByAct = (data.ActMedications ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryMedicationData>())
                .Where(medication => !string.IsNullOrWhiteSpace(medication.ActID))
                .GroupBy(medication => medication.ActID, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => group.Select(medication => MapMedication(medication, medicationCatalog)).ToList(),
                    StringComparer.OrdinalIgnoreCase);

            var entries = new List<ClinicalSummaryEntry>();
            foreach (var act in acts)
            {
                // Acts whose type no mapper accepts are left out of the entries without raising an
                // error.
                var mapper = FindMapper(act.ActTypeID);
                if (mapper == null) continue;

                // When an act has no problems or medications, the out value stays null and is
                // replaced by an empty sequence below.
                problemsByAct.TryGetValue(act.ActID, out var actProblems);
                medicationsByAct.TryGetValue(act.ActID, out var actMedications);

                entries.Add(mapper.Map(
                    act,
                    actProblems ?? Enumerable.Empty<ClinicalSummaryProblem>(),
                    actMedications ?? Enumerable.Empty<ClinicalSummaryMedication>()));
            }

            // GeneratedAt uses local time. Entries are sorted by date descending, then by act ID
            // text descending, so that entries on the same date have a fixed order.
            return new Models.ClinicalSummary.ClinicalSummary
            {
                PatientEntRoleID = patientEntRoleID,
                GeneratedAt = DateTime.Now,
                Patient = MapPatient(data.Patient),
                Relevants = relevants,
                Medications = medications,
                Entries = entries
                    .OrderByDescending(entry => entry.Date)
                    .ThenByDescending(entry => entry.ActID)
                    .ToList()
            };
        }

        /// <summary>
        /// Returns the distinct requested act types, or DefaultActTypeIDs when none are given; the
        /// defaults go through the same checks.
        /// </summary>
        private int[] ValidateActTypeIDs(IEnumerable<int> actTypeIDs)
        {
            // Deduplicated first, so that repeated IDs neither count toward the limit nor reach
            // the repository twice.
            var requestedActTypeIDs = (actTypeIDs ?? Enumerable.Empty<int>()).Distinct().ToArray();
            if (requestedActTypeIDs.Length == 0)
            {
                requestedActTypeIDs = DefaultActTypeIDs.ToArray();
            }

            // For example, 101 distinct positive IDs, or a list that contains 0, throws here; the
            // message does not say which rule failed.
            if (requestedActTypeIDs.Length > MaximumRequestedActTypeIDs ||
                requestedActTypeIDs.Any(actTypeID => actTypeID <= 0))
            {
                throw new ArgumentException("The requested act types are invalid.", nameof(actTypeIDs));
            }

            // Each type needs at least one mapper whose CanMap accepts it; with only the
            // consultation mapper present, schema-only types end up in this array.
            int[] unsupportedActTypeIDs = requestedActTypeIDs
                .Where(actTypeID => !_actMappers.Any(mapper => mapper.CanMap(actTypeID)))
                .ToArray();
            if (unsupportedActTypeIDs.Length > 0)
            {
                throw new ArgumentException("One or more requested act types are not supported.", nameof(actTypeIDs));
            }

            return requestedActTypeIDs;
        }

        /// <summary>
        /// Lazy query over the act IDs whose mapper can read a professional from XML but finds none
        /// there. Acts with blank IDs are excluded because the results are keyed by act ID.
        /// </summary>
        private IEnumerable<string> GetActIDsRequiringProfessionalFallback(IEnumerable<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryActData> acts)
        {
            return (acts ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryActData>())
                .Where(act => act != null
                    && !string.IsNullOrWhiteSpace(act.ActID)
                    && RequiresProfessionalFallback(act))
                .Select(act => act.ActID);
        }

        private bool RequiresProfessionalFallback(Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryActData act)
        {
            var mapper = FindMapper(act.ActTypeID) as IClinicalSummaryProfessionalResolver;
            // Mappers that do not implement IClinicalSummaryProfessionalResolver never trigger a
            // fallback lookup.
            return mapper != null && string.IsNullOrWhiteSpace(mapper.GetProfessionalFromXml(act.XmlData));
        }

        private IClinicalSummaryActMapper FindMapper(int actTypeID)
        {
            // Returns the first mapper in constructor order that accepts the type, or null when
            // none does.
            return _actMappers.FirstOrDefault(candidate => candidate.CanMap(actTypeID));
        }

        private static void ApplyProfessionalFallbacks(
            IEnumerable<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryActData> acts,
            IDictionary<string, string> professionalFallbacks)
        {
            // A null or empty result leaves every act unchanged.
            if (professionalFallbacks == null || professionalFallbacks.Count == 0) return;

            foreach (var act in acts ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryActData>())
            {
                string professional;
                // Requires a non-blank act ID, a Professional that is still blank and a fallback
                // entry for that ID; the dictionary's own comparer decides whether the case of the
                // ID matters.
                if (act != null
                    && !string.IsNullOrWhiteSpace(act.ActID)
                    && string.IsNullOrWhiteSpace(act.Professional)
                    && professionalFallbacks.TryGetValue(act.ActID, out professional))
                {
                    act.Professional = professional;
                }
            }
        }

        /// <summary>
        /// Expects a non-null patient, which Get ensures with its early return; Age is computed
        /// from BirthDate at call time.
        /// </summary>
        private static ClinicalSummaryPatient MapPatient(Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryPatientData patient)
        {
            return new ClinicalSummaryPatient
            {
                EntRoleID = patient.EntRoleID,
                EntityID = patient.EntityID,
                Names = Normalize(patient.Names),
                Surnames = Normalize(patient.Surnames),
                BirthDate = patient.BirthDate,
                Age = CalculateAge(patient.BirthDate),
                Sex = Normalize(patient.Sex)
            };
        }

        /// <summary>
        /// Used for act-level problems and carries the normalized dates and the state label from
        /// GetProblemStateDescription.
        /// </summary>
        private static ClinicalSummaryProblem MapProblem(Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryProblemData problem)
        {
            return new ClinicalSummaryProblem
            {
                EntityID = problem.EntityID,
                Description = Normalize(problem.Description),
                Code = Normalize(problem.Code),
                CodeDescription = Normalize(problem.CodeDescription),
                DateFrom = NormalizeDate(problem.DateFrom),
                DateTo = NormalizeDate(problem.DateTo),
                State = problem.State,
                StateDescription = GetProblemStateDescription(problem.State)
            };
        }

        /// <summary>
        /// The ID gets a "problem:" prefix, so entity 42 becomes "problem:42", and Source is fixed
        /// to "Problem".
        /// </summary>
        private static ClinicalSummaryRelevant MapProblemRelevant(Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryProblemData problem)
        {
            return new ClinicalSummaryRelevant
            {
                ID = "problem:" + problem.EntityID,
                Source = "Problem",
                Code = Normalize(problem.Code),
                Description = Normalize(problem.Description),
                CodeDescription = Normalize(problem.CodeDescription),
                DateFrom = NormalizeDate(problem.DateFrom),
                DateTo = NormalizeDate(problem.DateTo),
                State = problem.State,
                StateDescription = GetProblemStateDescription(problem.State)
            };
        }

        /// <summary>
        /// Deduplicates patient problems. Rows form one group when they match on DateFrom and
        /// DateTo by day, on trimmed case-insensitive code, description and code description, and
        /// on state; one row per group is kept. The kept row has the latest creation date, then the
        /// largest numeric EntityID, then the greatest EntityID text. For example, " j45 " and
        /// "J45" with the same dates and state collapse into one relevant.
        /// </summary>
        private static IEnumerable<RelevantSortItem> MapProblemRelevantSortItems(
            IEnumerable<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryProblemData> problems)
        {
            return (problems ?? Enumerable.Empty<Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryProblemData>())
                .Where(problem => problem != null)
                .Select(problem => new RelevantSortItem
                {
                    Relevant = MapProblemRelevant(problem),
                    DateFrom = NormalizeDate(problem.DateFrom),
                    TieBreakerDate = NormalizeDate(problem.CreationDate),
                    TieBreakerID = ParseSortIdentifier(problem.EntityID),
                    TieBreakerText = Normalize(problem.EntityID)
                })
                .GroupBy(item => new
                {
                    DateFrom = item.Relevant.DateFrom?.Date,
                    DateTo = item.Relevant.DateTo?.Date,
                    Code = NormalizeForComparison(item.Relevant.Code),
                    Description = NormalizeForComparison(item.Relevant.Description),
                    CodeDescription = NormalizeForComparison(item.Relevant.CodeDescription),
                    State = item.Relevant.State
                })
                .Select(group => group
                    .OrderByDescending(item => item.TieBreakerDate)
                    .ThenByDescending(item => item.TieBreakerID)
                    .ThenByDescending(item => item.TieBreakerText)
                    .First());
        }

        /// <summary>
        /// Relevants parsed from the patient's consolidated XML; both tie breakers use ActID when
        /// it is present and fall back to ID, and no creation date is set for them.
        /// </summary>
        private static IEnumerable<RelevantSortItem> MapConsolidatedRelevantSortItems(string consolidatedXml)
        {
            return ConsolidatedRelevantParser.Parse(consolidatedXml)
                .Where(relevant => relevant != null)
                .Select(relevant => new RelevantSortItem
                {
                    Relevant = relevant,
                    DateFrom = NormalizeDate(relevant.DateFrom),
                    TieBreakerID = ParseSortIdentifier(FirstNotEmpty(relevant.ActID, relevant.ID)),
                    TieBreakerText = Normalize(FirstNotEmpty(relevant.ActID, relevant.ID))
                });
        }

        /// <summary>
        /// Act-level mapping: the description prefers the catalog's PRINCIPIO_ACTIVO, then the
        /// stored description, then the code itself.
        /// </summary>
        private static ClinicalSummaryMedication MapMedication(
            Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryMedicationData medication,
            IDictionary<string, MedicamentCatalog> medicationCatalog)
        {
            MedicamentCatalog catalogItem = null;
            var code = Normalize(medication.Code);
            // Without a code or a catalog the item stays null, and the description falls back to
            // the stored text or the code.
            if (code != null && medicationCatalog != null)
            {
                medicationCatalog.TryGetValue(code, out catalogItem);
            }

            var dateFrom = NormalizeDate(medication.DateFrom);
            var dateTo = NormalizeDate(medication.DateTo);

            // State 6 gets "Suspendido", and every other value, including null, gets "Activo".
            return new ClinicalSummaryMedication
            {
                EntityID = medication.EntityID,
                Code = code,
                Description = FirstNotEmpty(
                    Normalize(catalogItem?.PRINCIPIO_ACTIVO),
                    Normalize(medication.StoredDescription),
                    code),
                DateFrom = dateFrom,
                DateTo = dateTo,
                Quantity = medication.Quantity,
                Units = Normalize(medication.Units),
                Route = Normalize(medication.Route),
                Observations = Normalize(medication.Observations),
                Indications = Normalize(medication.Indications),
                State = medication.State,
                StateDescription = medication.State == 6 ? "Suspendido" : "Activo"
            };
        }

        /// <summary>
        /// Differs from MapMedication only in the description, which comes from
        /// FormatCommercialMedicationDescription, and in the state label, which is "Activo"
        /// whatever the state.
        /// </summary>
        private static ClinicalSummaryMedication MapPatientMedication(
            Zenmevo.Webfeel.IO.ClinicalSummary.ClinicalSummaryMedicationData medication,
            IDictionary<string, MedicamentCatalog> medicationCatalog)
        {
            MedicamentCatalog catalogItem = null;
            var code = Normalize(medication.Code);
            if (code != null && medicationCatalog != null)
            {
                medicationCatalog.TryGetValue(code, out catalogItem);
            }

            var dateFrom = NormalizeDate(medication.DateFrom);
            var dateTo = NormalizeDate(medication.DateTo);

            return new ClinicalSummaryMedication
            {
                EntityID = medication.EntityID,
                Code = code,
                Description = FirstNotEmpty(
                    FormatCommercialMedicationDescription(catalogItem),
                    Normalize(medication.StoredDescription),
                    code),
                DateFrom = dateFrom,
                DateTo = dateTo,
                Quantity = medication.Quantity,
                Units = Normalize(medication.Units),
                Route = Normalize(medication.Route),
                Observations = Normalize(medication.Observations),
                Indications = Normalize(medication.Indications),
                State = medication.State,
                StateDescription = "Activo"
            };
        }

        /// <summary>
        /// Returns null unless both PRODUCTO_COMERCIAL and PRESENTACION are non-blank, which makes
        /// the caller fall back to the stored description.
        /// </summary>
        private static string FormatCommercialMedicationDescription(MedicamentCatalog catalogItem)
        {
            if (catalogItem == null)
            {
                return null;
            }

            var presentation = Normalize(catalogItem.PRODUCTO_COMERCIAL);
            var form = Normalize(catalogItem.PRESENTACION);
            var laboratory = Normalize(catalogItem.LABORATORIO_MARCA);
            if (presentation == null || form == null)
            {
                return null;
            }

            // With product "A", presentation "B" and laboratory "C" the result is "A-B(C)";
            // without a laboratory it is "A-B".
            return presentation + "-" + form + (laboratory == null ? string.Empty : "(" + laboratory + ")");
        }

        /// <summary>
        /// Returns the whole years completed as of today; a missing date or a year up to 1800 gives
        /// null.
        /// </summary>
        private static int? CalculateAge(DateTime? birthDate)
        {
            if (!birthDate.HasValue || birthDate.Value.Year <= 1800)
            {
                return null;
            }

            var today = DateTime.Today;
            var age = today.Year - birthDate.Value.Year;

            // The year difference counts one year too many when this year's birthday has not yet
            // come. For someone born later in the year than today's date, today.AddYears(-age)
            // falls before the birth date, so one is subtracted.
            if (birthDate.Value.Date > today.AddYears(-age))
            {
                age--;
            }

            // A birth date in the future gives a negative age, which is reported as null.
            return age < 0 ? null : age;
        }

        /// <summary>
        /// Treats any value in year 1, such as DateTime.MinValue, as missing.
        /// </summary>
        private static DateTime? NormalizeDate(DateTime? value)
        {
            return value.HasValue && value.Value.Year > 1 ? value : null;
        }

        /// <summary>
        /// Maps the listed state codes to labels; any other code, including null, gives null.
        /// </summary>
        private static string GetProblemStateDescription(int? state)
        {
            switch (state)
            {
                case 1: return "Activo";
                case 2: return "Resuelto";
                case 3: return "Antecedente familiar";
                case 4: return "Antecedente personal";
                case 6: return "Inactivo";
                case 9: return "Sin especificar";
                default: return null;
            }
        }


        /// <summary>
        /// Returns the first value that is not null, empty or whitespace, or null when all of them
        /// are; the value is returned untrimmed.
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            return values?.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        }

        /// <summary>
        /// Accepts only trimmed text that long.TryParse reads as a number; "00123" gives 123 and
        /// "A-7" gives null.
        /// </summary>
        private static long? ParseSortIdentifier(string value)
        {
            var normalized = Normalize(value);
            if (normalized == null) return null;

            long parsed;
            return long.TryParse(normalized, out parsed) ? parsed : null;
        }

        private static string Normalize(string value)
        {
            // Null, empty and whitespace-only inputs all become null.
            if (string.IsNullOrWhiteSpace(value)) return null;

            var trimmed = value.Trim();
            // The literal text "null" in any case is also treated as missing, so " NULL " becomes
            // null while other text is returned trimmed.
            return string.Equals(trimmed, "null", StringComparison.OrdinalIgnoreCase)
                ? null
                : trimmed;
        }

        /// <summary>
        /// Used only in grouping keys, so that differences in case or surrounding spaces do not
        /// split duplicates.
        /// </summary>
        private static string NormalizeForComparison(string value)
        {
            return Normalize(value)?.ToUpperInvariant();
        }
    }
}
