/*
 * Looks up MANUAL_FARM catalog rows for a set of medication codes. It trims and de-duplicates the
 * codes, queries them in chunks of up to 1,000, and concatenates each chunk's rows into one list.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO.ClinicalSummary
{
    /// <summary>
    /// Acceso de sólo lectura al catálogo de medicamentos usado por el resumen clínico para
    /// resolver medicamentos: marca, producto comercial, presentación y principio activo.
    /// </summary>
    public class ClinicalSummaryMedicamentCatalogIO : IO
    {
        private const int MaximumCodesPerQuery = 1000;

        public ClinicalSummaryMedicamentCatalogIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        /// <summary>
        /// Recupera el catálogo en bloques de hasta MaximumCodesPerQuery códigos.
        /// </summary>
        public async Task<IEnumerable<MedicamentCatalog>> GetMany(IEnumerable<string> medicationCodes)
        {
            // Blank codes are dropped and the rest are trimmed. Distinct here is case-sensitive,
            // so "ab" and "AB" are both queried.
            var codes = (medicationCodes ?? Enumerable.Empty<string>())
                .Where(code => !string.IsNullOrWhiteSpace(code))
                .Select(code => code.Trim())
                .Distinct()
                .ToArray();

            // With no usable codes, no query runs and an empty sequence is returned.
            if (codes.Length == 0)
            {
                return Enumerable.Empty<MedicamentCatalog>();
            }

            var catalog = new List<MedicamentCatalog>();
            for (var offset = 0; offset < codes.Length; offset += MaximumCodesPerQuery)
            {
                // Example: 2,500 codes give chunks of 1,000, 1,000 and 500, and Dapper expands
                // each chunk into one parameter per code.
                var chunk = codes.Skip(offset).Take(MaximumCodesPerQuery).ToArray();
                // ROW_NUMBER conserva una sola fila por COD_ITEM.
                const string sql = @"
;WITH RankedCatalog AS
(
    SELECT
        COD_ITEM,
        LABORATORIO_MARCA,
        PRODUCTO_COMERCIAL,
        PRESENTACION,
        PRINCIPIO_ACTIVO,
        ROW_NUMBER() OVER
        (
            PARTITION BY COD_ITEM
            ORDER BY
                RTRIM(PRINCIPIO_ACTIVO) + '-' + RTRIM(PRESENTACION)
                    + CASE
                        WHEN PRODUCTO_COMERCIAL = ' ' THEN ''
                        ELSE '(' + RTRIM(PRODUCTO_COMERCIAL) + ')'
                      END
        ) AS RowNumber
    FROM MANUAL_FARM
    WHERE COD_ITEM IN @MedicationCodes
)
SELECT
    COD_ITEM,
    LABORATORIO_MARCA,
    PRODUCTO_COMERCIAL,
    PRESENTACION,
    PRINCIPIO_ACTIVO
FROM RankedCatalog
WHERE RowNumber = 1;
";

                // The query has no ORDER BY, so rows within a chunk come in whatever order the
                // server returns.
                var rows = await DapperIO.QueryAsync<MedicamentCatalog>(_connection, sql, new { MedicationCodes = chunk }, _transaction).ConfigureAwait(false);
                catalog.AddRange(rows);
            }

            return catalog;
        }
    }
}
