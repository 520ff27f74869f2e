/*
 * Builds two data-access objects from caller-supplied database contexts: one for clinical
 * summaries and professionals, which is always present, and an optional one for a medicament
 * catalog. Summary and professional calls pass straight through to the first object. The catalog
 * lookup cleans the codes, runs one query, and keys the results by trimmed code, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO.ClinicalSummary;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.ClinicalSummary
{
    public class ClinicalSummaryRepository
    {
        private readonly ClinicalSummaryIO _clinicalSummaryIO;
        /// <summary>
        /// Stays null when no pharmacologicalManualContext is given, and GetMedicationCatalog then
        /// returns an empty dictionary without querying.
        /// </summary>
        private readonly ClinicalSummaryMedicamentCatalogIO _medicamentCatalogIO;

        /// <summary>
        /// Each IO object reuses its context's existing connection and transaction, so its queries
        /// run inside whatever transaction the caller opened. useCollate and collateName are passed
        /// unchanged to ClinicalSummaryIO.
        /// </summary>
        public ClinicalSummaryRepository(DBContext webfeelContext, DBContext pharmacologicalManualContext = null, bool useCollate = false, string collateName = null)
        {
            if (webfeelContext == null)
            {
                throw new ArgumentNullException(nameof(webfeelContext));
            }

            _clinicalSummaryIO = new ClinicalSummaryIO(webfeelContext.Connection, webfeelContext.Transaction, useCollate, collateName);

            if (pharmacologicalManualContext != null)
            {
                _medicamentCatalogIO = new ClinicalSummaryMedicamentCatalogIO(pharmacologicalManualContext.Connection, pharmacologicalManualContext.Transaction);
            }
        }

        /// <summary>
        /// Convenience overload that always asks for no schema metadata.
        /// </summary>
        public Task<ClinicalSummaryData> Get(
            int patientEntRoleID,
            IEnumerable<int> supportedActTypeIDs,
            DateTime? dateFrom = null,
            DateTime? dateTo = null)
        {
            return Get(patientEntRoleID, supportedActTypeIDs, dateFrom, dateTo, includeSchemaMetadata: false);
        }

        public Task<ClinicalSummaryData> Get(
            int patientEntRoleID,
            IEnumerable<int> supportedActTypeIDs,
            DateTime? dateFrom,
            DateTime? dateTo,
            bool includeSchemaMetadata)
        {
            return _clinicalSummaryIO.Get(patientEntRoleID, supportedActTypeIDs, dateFrom, dateTo, includeSchemaMetadata);
        }

        public Task<IDictionary<string, string>> GetProfessionals(IEnumerable<string> actIDs)
        {
            return _clinicalSummaryIO.GetProfessionals(actIDs);
        }

        /// <summary>
        /// Returns an empty case-insensitive dictionary, never null, when there is no catalog
        /// source, no input, or no usable code.
        /// </summary>
        public async Task<IDictionary<string, MedicamentCatalog>> GetMedicationCatalog(IEnumerable<string> medicationCodes)
        {
            if (_medicamentCatalogIO == null || medicationCodes == null)
            {
                return new Dictionary<string, MedicamentCatalog>(StringComparer.OrdinalIgnoreCase);
            }

            // Example: [" A1 ", "a1", "", null, "B2"] becomes ["A1", "B2"], because blanks and
            // null are dropped, codes are trimmed, and the first spelling of a case-insensitive
            // duplicate is kept.
            var normalizedCodes = medicationCodes
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Select(code => code.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // Skips the database round trip when filtering leaves nothing.
            if (normalizedCodes.Length == 0)
            {
                return new Dictionary<string, MedicamentCatalog>(StringComparer.OrdinalIgnoreCase);
            }

            var results = await _medicamentCatalogIO.GetMany(normalizedCodes).ConfigureAwait(false);

            // Rows with a null item or a blank COD_ITEM are dropped. When several rows share a
            // trimmed code regardless of case, the first row returned wins. The keys are the
            // catalog's trimmed codes, whose case may differ from the requested codes, but lookups
            // ignore case.
            return results
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.COD_ITEM))
                .GroupBy(item => item.COD_ITEM.Trim(), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        }
    }
}
