/*
 * Assembles a patient's clinical summary from SQL Server through Dapper. Get first reads the
 * patient's act IDs and filters them down to summary acts by type, mood, date range and historical
 * relations. It then reads the patient row, the patient-level problems and medications, and the
 * problems and medications linked to the acts it kept. Each step awaits the previous one on the
 * shared connection and optional transaction, and act ID lists are normalized and split so each IN
 * list holds at most 900 values. GetProfessionals is a separate lookup of one professional name
 * per act, and timings and SQL errors are logged with a trace id.
 */
using Dapper;
using log4net;
using log4net.Util;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO.ClinicalSummary
{
    public class ClinicalSummaryIO : IO
    {
        /// <summary>
        /// Upper bound on IDs per IN list. Dapper expands a list parameter into one SQL parameter
        /// per item, so batching keeps each command's parameter count bounded. Example: 2,000 act
        /// IDs run as three queries of 900, 900 and 200.
        /// </summary>
        private const int MaximumActIDsPerQuery = 900;
        /// <summary>
        /// Key that FormatDatabaseLog reads from log4net's LogicalThreadContext to tag every log
        /// line; when it is unset or blank the tag reads "unavailable".
        /// </summary>
        private const string TracePropertyName = "ClinicalSummaryTraceId";

        /// <summary>
        /// Shared named logger. Get and GetProfessionals each write one Info line on success and
        /// one Error line on SqlException.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger("ClinicalSummary");
        private readonly bool _useCollate;
        /// <summary>
        /// Either empty or "COLLATE &lt;name&gt; " with a trailing space. It is spliced directly
        /// into the EntityID join conditions of the problem and medication queries.
        /// </summary>
        private readonly string _collateClause;

        public ClinicalSummaryIO(IDbConnection connection, IDbTransaction transaction = null, bool useCollate = false, string collateName = null) : base(connection, transaction)
        {
            _useCollate = useCollate;
            // The name is used only when it is non-blank and made solely of letters, digits and
            // underscores, because it becomes SQL text rather than a parameter; any other name
            // falls back to SQL_Latin1_General_CP1_CI_AS. Example: useCollate true with
            // "Latin1_General_CI_AI" gives "COLLATE Latin1_General_CI_AI ", with "a b" gives the
            // fallback, and useCollate false gives an empty clause whatever the name.
            _collateClause = _useCollate ? $"COLLATE {(string.IsNullOrWhiteSpace(collateName) || !Regex.IsMatch(collateName, "^[A-Za-z0-9_]+$") ? "SQL_Latin1_General_CP1_CI_AS" : collateName)} " : string.Empty;
        }

        public async Task<ClinicalSummaryData> Get(int patientEntRoleID, IEnumerable<int> supportedActTypeIDs, DateTime? dateFrom = null, DateTime? dateTo = null)
        {
            // Overload that reads acts without the ActType description and schema columns.
            return await Get(patientEntRoleID, supportedActTypeIDs, dateFrom, dateTo, false).ConfigureAwait(false);
        }

        public async Task<ClinicalSummaryData> Get(int patientEntRoleID, IEnumerable<int> supportedActTypeIDs, DateTime? dateFrom, DateTime? dateTo, bool includeSchemaMetadata)
        {
            // A null list becomes empty and duplicate type IDs are removed before the check, so
            // both null and empty input throw below.
            var actTypeIDs = supportedActTypeIDs == null ? Array.Empty<int>() : supportedActTypeIDs.Distinct().ToArray();
            if (actTypeIDs.Length == 0)
            {
                throw new ArgumentException("At least one act type must be specified.", nameof(supportedActTypeIDs));
            }

            // One stopwatch runs for the whole batch. Each stage's time is the difference between
            // elapsed readings taken before and after it, and stage names the step in progress so
            // the error log can report where a failure happened.
            var databaseStopwatch = Stopwatch.StartNew();
            var stage = "ReadPatientActIDs";
            try
            {
                // Holds the elapsed-millisecond mark at which the current stage began; every later
                // stage reassigns it from the previous stage's end reading.
                var stageStopwatch = databaseStopwatch.ElapsedMilliseconds;
                var patientActIDs = await ReadPatientActIDs(patientEntRoleID).ConfigureAwait(false);
                var afterReadPatientActIDsMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var readPatientActIDsMilliseconds = afterReadPatientActIDsMilliseconds - stageStopwatch;

                stageStopwatch = afterReadPatientActIDsMilliseconds;
                stage = "FilterSummaryActs";
                // Must follow ReadPatientActIDs, because only acts the patient participates in are
                // candidates. The IDs of the acts kept here become summaryActIDs for
                // ReadActProblems and ReadActMedications.
                var acts = await ReadSummaryActs(patientActIDs, actTypeIDs, dateFrom, dateTo, includeSchemaMetadata).ConfigureAwait(false);
                var afterFilterSummaryActsMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var filterSummaryActsMilliseconds = afterFilterSummaryActsMilliseconds - stageStopwatch;

                // Example: if reading IDs ends at 120 ms and filtering ends at 300 ms, filtering
                // took 180 ms and PrepareSummaryActs is logged as 300 ms.
                var prepareSummaryActsMilliseconds = readPatientActIDsMilliseconds + filterSummaryActsMilliseconds;
                var summaryActIDs = acts.Select(act => act.ActID).ToArray();
                stageStopwatch = afterFilterSummaryActsMilliseconds;
                stage = "ReadPatient";
                // Yields null when no patient row matches; the batch still continues and returns
                // Patient as null.
                var patient = await ReadPatient(patientEntRoleID).ConfigureAwait(false);
                var afterReadPatientMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var readPatientMilliseconds = afterReadPatientMilliseconds - stageStopwatch;

                stageStopwatch = afterReadPatientMilliseconds;
                stage = "ReadActs";
                var afterReadActsMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var readActsMilliseconds = 0L;

                stageStopwatch = afterReadActsMilliseconds;
                stage = "ReadPatientProblems";
                // Patient-level problems and medications are keyed by patientEntRoleID rather than
                // by the act list, so they are still read when no summary acts were found.
                var patientProblems = await ReadPatientProblems(patientEntRoleID).ConfigureAwait(false);
                var afterReadPatientProblemsMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var readPatientProblemsMilliseconds = afterReadPatientProblemsMilliseconds - stageStopwatch;

                stageStopwatch = afterReadPatientProblemsMilliseconds;
                stage = "ReadPatientMedications";
                var patientMedications = await ReadPatientMedications(patientEntRoleID).ConfigureAwait(false);
                var afterReadPatientMedicationsMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var readPatientMedicationsMilliseconds = afterReadPatientMedicationsMilliseconds - stageStopwatch;

                stageStopwatch = afterReadPatientMedicationsMilliseconds;
                stage = "ReadActProblems";
                // With no summary acts, this call and the next return empty lists without
                // querying.
                var actProblems = await ReadActProblems(summaryActIDs).ConfigureAwait(false);
                var afterReadActProblemsMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var readActProblemsMilliseconds = afterReadActProblemsMilliseconds - stageStopwatch;

                stageStopwatch = afterReadActProblemsMilliseconds;
                stage = "ReadActMedications";
                var actMedications = await ReadActMedications(summaryActIDs).ConfigureAwait(false);
                var afterReadActMedicationsMilliseconds = databaseStopwatch.ElapsedMilliseconds;
                var readActMedicationsMilliseconds = afterReadActMedicationsMilliseconds - stageStopwatch;

                databaseStopwatch.Stop();
                // Written only when every stage succeeds; the counts and per-stage timings go into
                // a single line.
                Logger.Info(FormatDatabaseLog(patientEntRoleID, $"Batch completado. Acts={acts.Count}, PatientProblems={patientProblems.Count}, PatientMedications={patientMedications.Count}, ActProblems={actProblems.Count}, ActMedications={actMedications.Count}, ElapsedMs={databaseStopwatch.ElapsedMilliseconds}, TimingsMs=[PrepareSummaryActs={prepareSummaryActsMilliseconds}, ReadPatientActIDs={readPatientActIDsMilliseconds}, FilterSummaryActs={filterSummaryActsMilliseconds}, ReadPatient={readPatientMilliseconds}, ReadActs={readActsMilliseconds}, ReadPatientProblems={readPatientProblemsMilliseconds}, ReadPatientMedications={readPatientMedicationsMilliseconds}, ReadActProblems={readActProblemsMilliseconds}, ReadActMedications={readActMedicationsMilliseconds}]."));

                return new ClinicalSummaryData
                {
                    Patient = patient,
                    Acts = acts,
                    PatientProblems = patientProblems,
                    PatientMedications = patientMedications,
                    ActProblems = actProblems,
                    ActMedications = actMedications
                };
            }
            catch (System.Data.SqlClient.SqlException sqlException)
            {
                databaseStopwatch.Stop();
                // Only SqlException is logged here, naming the failed stage; throw; rethrows the
                // original exception with its stack. Other exceptions pass through without this
                // log line.
                Logger.Error(FormatDatabaseLog(patientEntRoleID, $"Error SQL en Stage={stage}, ElapsedMs={databaseStopwatch.ElapsedMilliseconds}, SqlNumber={sqlException.Number}."));
                throw;
            }
        }

        /// <summary>
        /// Reads the IDs of acts linked to the patient through participation types 10, 11 or 12 as
        /// strings.
        /// </summary>
        private async Task<string[]> ReadPatientActIDs(int patientEntRoleID)
        {
            // Los ActIDs del paciente se consultan una sola vez. Participation está indexada por
            // EntRoleID, así que no se filtra por rango de fecha ni por tipo de acción aquí.
            const string sql = @"
SELECT DISTINCT patientParticipation.ActID
FROM Participation patientParticipation WITH (NOLOCK)
WHERE patientParticipation.EntRoleID = @PatientEntRoleID
    AND patientParticipation.ParticipationType IN (10, 11, 12)
    AND patientParticipation.ActID IS NOT NULL
OPTION (RECOMPILE);";

            var actIds = await DapperIO.QueryAsync<string>(_connection, sql, new { PatientEntRoleID = patientEntRoleID }, _transaction, 60).ConfigureAwait(false);
            // Normalizing here means later batches never contain blank IDs or IDs that differ only
            // in case or surrounding spaces.
            return NormalizeActIDs(actIds);
        }

        /// <summary>
        /// Runs the act query once per batch of up to 900 candidate IDs and concatenates the
        /// results.
        /// </summary>
        private async Task<List<ClinicalSummaryActData>> ReadSummaryActs(IEnumerable<string> patientActIDs, int[] supportedActTypeIDs, DateTime? dateFrom, DateTime? dateTo, bool includeSchemaMetadata)
        {
            var filteredActIDs = NormalizeActIDs(patientActIDs);

            var acts = new List<ClinicalSummaryActData>();
            // Returns before any SQL runs when no candidates are left. Below,
            // includeSchemaMetadata chooses between a query that joins ActType for description,
            // schema and XSD path and a shorter one that returns a NULL description and no schema
            // columns.
            if (filteredActIDs.Length == 0) return acts;

            // Sólo se devuelven Acts con ActMood=10 que no sean destino de una relación histórica (RelTypeID=2).
            var sql = includeSchemaMetadata
                ? @"
SELECT
    a.ActID,
    a.ActTypeID,
    actType.ActTypeDesc AS ActTypeDescription,
    actType.ActTypeSchema,
    a.XSDPath,
    CAST(a.ActDateFrom AS datetime) AS ActDateFrom,
    CONVERT(nvarchar(max), a.XMLData) AS XmlData,
    CAST(NULL AS nvarchar(300)) AS Professional
FROM Act a WITH (NOLOCK)
LEFT JOIN ActType actType WITH (NOLOCK) ON actType.ActTypeID = a.ActTypeID
WHERE a.ActID IN @ActIDs
    AND a.ActMood = 10
    AND a.ActTypeID IN @SupportedActTypeIDs
    AND (@DateFrom IS NULL OR a.ActDateFrom >= @DateFrom)
    AND (@DateTo IS NULL OR a.ActDateFrom < DATEADD(day, 1, @DateTo))
    AND NOT EXISTS
    (
        SELECT 1
        FROM ActRels historicalRelation WITH (NOLOCK)
        WHERE historicalRelation.ActIDTarget = a.ActID
            AND historicalRelation.RelTypeID = 2
    )
OPTION (RECOMPILE);"
                : @"
SELECT
    a.ActID,
    a.ActTypeID,
    CAST(NULL AS varchar(100)) AS ActTypeDescription,
    CAST(a.ActDateFrom AS datetime) AS ActDateFrom,
    CONVERT(nvarchar(max), a.XMLData) AS XmlData,
    CAST(NULL AS nvarchar(300)) AS Professional
FROM Act a WITH (NOLOCK)
WHERE a.ActID IN @ActIDs
    AND a.ActMood = 10
    AND a.ActTypeID IN @SupportedActTypeIDs
    AND (@DateFrom IS NULL OR a.ActDateFrom >= @DateFrom)
    AND (@DateTo IS NULL OR a.ActDateFrom < DATEADD(day, 1, @DateTo))
    AND NOT EXISTS
    (
        SELECT 1
        FROM ActRels historicalRelation WITH (NOLOCK)
        WHERE historicalRelation.ActIDTarget = a.ActID
            AND historicalRelation.RelTypeID = 2
    )
OPTION (RECOMPILE);";

            // Tracks trimmed ActIDs already added, ignoring case, so each act is kept once even if
            // it comes back in several rows or batches; the first row seen wins.
            var loadedActIDs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] actIDsBatch in SplitActIDs(filteredActIDs))
            {
                // The full type list and both dates go with every batch. A null DateFrom or DateTo
                // disables that bound, and DateTo covers its whole day because acts must start
                // before DATEADD(day, 1, DateTo). Example: a DateTo at midnight admits an act at
                // 23:30 that day but not one at 00:10 the next.
                var rows = await DapperIO.QueryAsync<ClinicalSummaryActData>(_connection, sql, new { ActIDs = actIDsBatch, SupportedActTypeIDs = supportedActTypeIDs, DateFrom = dateFrom, DateTo = dateTo }, _transaction, 60).ConfigureAwait(false);
                // Rows with a null or blank ActID are skipped before de-duplication.
                foreach (var row in rows.Where(row => row != null && !string.IsNullOrWhiteSpace(row.ActID)))
                {
                    if (loadedActIDs.Add(row.ActID.Trim()))
                    {
                        acts.Add(row);
                    }
                }
            }

            // Order follows batch order and, within a batch, whatever order the server returns,
            // since the query has no ORDER BY.
            return acts;
        }

        /// <summary>
        /// Joins the patient's EntityRole to Person. Surnames removes a ", Names" suffix when the
        /// stored surname contains one, so SurNames "S, N" with Names "N" yields "S"; BirthDate is
        /// NULL unless ISDATE accepts DOB.
        /// </summary>
        private async Task<ClinicalSummaryPatientData> ReadPatient(int patientEntRoleID)
        {
            const string sql = @"
SELECT
    patientRole.EntRoleID,
    patientRole.EntityID,
    person.Names,
    REPLACE(person.SurNames, ', ' + person.Names, '') AS Surnames,
    CASE
        WHEN ISDATE(person.DOB) = 1 THEN CAST(person.DOB AS datetime)
        ELSE NULL
    END AS BirthDate,
    person.Sex,
    CONVERT(nvarchar(max), patientRole.ConsolidatedXML) AS ConsolidatedXml
FROM EntityRole patientRole WITH (NOLOCK)
INNER JOIN Person person WITH (NOLOCK) ON person.EntityID = patientRole.EntityID
WHERE patientRole.EntRoleID = @PatientEntRoleID
OPTION (RECOMPILE);";

            // Dapper returns null when no row matches and throws InvalidOperationException when
            // more than one does; 60 is the command timeout in seconds.
            return await _connection.QuerySingleOrDefaultAsync<ClinicalSummaryPatientData>(sql, new { PatientEntRoleID = patientEntRoleID }, _transaction, 60).ConfigureAwait(false);
        }

        /// <summary>
        /// Patient-level problems: ActID is forced to NULL, state 99 is excluded, and a NULL state
        /// is kept.
        /// </summary>
        private async Task<List<ClinicalSummaryProblemData>> ReadPatientProblems(int patientEntRoleID)
        {
            // Date strings are tried as ISO 8601 (style 126), then as dd/mm/yyyy (style 103), then
            // with the server's default parsing; the first success wins and an unparseable value
            // becomes NULL. Descending sorts put the newest DateFrom first and NULL dates last,
            // and the collate clause on both sides makes the Entity join compare EntityIDs under
            // one collation.
            var sql = $@"
SELECT
    CAST(NULL AS varchar(50)) AS ActID,
    problem.EntityID,
    problem.Description,
    problem.CE_CodeValue AS Code,
    problemCode.DESCRIP AS CodeDescription,
    COALESCE(
        TRY_CONVERT(datetime, problem.ProblemDateFrom, 126),
        TRY_CONVERT(datetime, problem.ProblemDateFrom, 103),
        TRY_CONVERT(datetime, problem.ProblemDateFrom)
    ) AS DateFrom,
    COALESCE(
        TRY_CONVERT(datetime, problem.ProblemDateTo, 126),
        TRY_CONVERT(datetime, problem.ProblemDateTo, 103),
        TRY_CONVERT(datetime, problem.ProblemDateTo)
    ) AS DateTo,
    problemEntity.CreationDate,
    problem.State
FROM Problem problem WITH (NOLOCK)
LEFT JOIN Entity problemEntity WITH (NOLOCK) ON problemEntity.EntityID {_collateClause} = problem.EntityID {_collateClause}
LEFT JOIN T10 problemCode WITH (NOLOCK) ON problemCode.CLAVE = problem.CE_CodeValue
WHERE problem.EntRoleID = @PatientEntRoleID
    AND (problem.State IS NULL OR problem.State <> 99)
ORDER BY
    DateFrom DESC,
    -- ProblemDateFrom guarda el día; CreationDate mantiene el orden real de carga.
    problemEntity.CreationDate DESC,
    problem.EntityID DESC
OPTION (RECOMPILE);";

            var patientProblems = await DapperIO.QueryAsync<ClinicalSummaryProblemData>(_connection, sql, new { PatientEntRoleID = patientEntRoleID }, _transaction, 60).ConfigureAwait(false);
            // Materialized so Get can report Count.
            return patientProblems.ToList();
        }

        /// <summary>
        /// Keeps rows whose state is NULL, 0, 1 or 10 and whose ToDate is blank or parses to a
        /// DateTo later than one day before the current server time. A ToDate that is present but
        /// unparseable gives a NULL DateTo, fails that comparison and drops the row. Code prefers
        /// ExtCode over CE and treats empty strings as missing, and only this query returns
        /// Indications.
        /// </summary>
        private async Task<List<ClinicalSummaryMedicationData>> ReadPatientMedications(int patientEntRoleID)
        {
            // FromDate/ToDate están guardados como cadenas; CROSS APPLY con TRY_CONVERT calcula las
            // fechas una sola vez para el filtro y la ordenación.
            var sql = $@"
SELECT
    CAST(NULL AS varchar(50)) AS ActID,
    medicament.EntityID,
    medicament.Quantity,
    medicament.Units,
    medicament.Route,
    medicament.Observation AS Observations,
    parsedDates.DateFrom,
    parsedDates.DateTo,
    COALESCE(NULLIF(medicament.ExtCode_CodeValue, ''), NULLIF(medicament.CE_CodeValue, '')) AS Code,
    NULLIF(medicament.PrincipioAct_Descr, '') AS StoredDescription,
    NULLIF(medicament.Indicaciones_CodeD, '') AS Indications,
    medicament.State
FROM Medicament medicament WITH (NOLOCK)
LEFT JOIN Entity medicamentEntity WITH (NOLOCK) ON medicamentEntity.EntityID {_collateClause} = medicament.EntityID {_collateClause}
CROSS APPLY
(
    VALUES
    (
        COALESCE(
            TRY_CONVERT(datetime, medicament.FromDate, 126),
            TRY_CONVERT(datetime, medicament.FromDate, 103),
            TRY_CONVERT(datetime, medicament.FromDate)
        ),
        COALESCE(
            TRY_CONVERT(datetime, medicament.ToDate, 126),
            TRY_CONVERT(datetime, medicament.ToDate, 103),
            TRY_CONVERT(datetime, medicament.ToDate)
        )
    )
) parsedDates(DateFrom, DateTo)
WHERE medicament.EntRoleID = @PatientEntRoleID
    AND (medicament.State IS NULL OR medicament.State IN (0, 1, 10))
    AND
    (
        NULLIF(LTRIM(RTRIM(medicament.ToDate)), '') IS NULL
        OR parsedDates.DateTo > DATEADD(day, -1, GETDATE())
    )
ORDER BY
    parsedDates.DateFrom DESC,
    -- FromDate guarda sólo el día; CreationDate mantiene el orden real de carga.
    medicamentEntity.CreationDate DESC,
    medicament.EntityID DESC
OPTION (RECOMPILE);";

            var patientMedications = await DapperIO.QueryAsync<ClinicalSummaryMedicationData>(_connection, sql, new { PatientEntRoleID = patientEntRoleID }, _transaction, 60).ConfigureAwait(false);
            return patientMedications.ToList();
        }

        /// <summary>
        /// Reads one row per act-problem link through ActProblemList, so a problem attached to two
        /// acts appears twice with different ActIDs.
        /// </summary>
        private async Task<List<ClinicalSummaryProblemData>> ReadActProblems(IEnumerable<string> summaryActIDs)
        {
            var filteredActIDs = NormalizeActIDs(summaryActIDs);

            var problems = new List<ClinicalSummaryProblemData>();
            if (filteredActIDs.Length == 0) return problems;

            // Se leen todos los ProblemList de los Acts resumidos, ordenados por ActID.
            var sql = @"
SELECT
    actProblem.ActID,
    problem.EntityID,
    problem.Description,
    problem.CE_CodeValue AS Code,
    problemCode.DESCRIP AS CodeDescription,
    COALESCE(
        TRY_CONVERT(datetime, problem.ProblemDateFrom, 126),
        TRY_CONVERT(datetime, problem.ProblemDateFrom, 103),
        TRY_CONVERT(datetime, problem.ProblemDateFrom)
    ) AS DateFrom,
    COALESCE(
        TRY_CONVERT(datetime, problem.ProblemDateTo, 126),
        TRY_CONVERT(datetime, problem.ProblemDateTo, 103),
        TRY_CONVERT(datetime, problem.ProblemDateTo)
    ) AS DateTo,
    problemEntity.CreationDate,
    problem.State
FROM ActProblemList actProblem WITH (NOLOCK)
INNER JOIN Problem problem WITH (NOLOCK) ON problem.EntityID = actProblem.EntityID
LEFT JOIN Entity problemEntity WITH (NOLOCK) ON problemEntity.EntityID " + _collateClause + @" = problem.EntityID " + _collateClause + @"
LEFT JOIN T10 problemCode WITH (NOLOCK) ON problemCode.CLAVE = problem.CE_CodeValue
WHERE actProblem.ActID IN @ActIDs
    AND (problem.State IS NULL OR problem.State <> 99)
ORDER BY
    actProblem.ActID,
    DateFrom DESC,
    problemEntity.CreationDate DESC,
    problem.EntityID DESC
OPTION (RECOMPILE);";
            // Each batch's rows are appended in turn, so the ORDER BY on ActID sorts only within a
            // batch, not across the whole list.
            foreach (string[] actIDsBatch in SplitActIDs(filteredActIDs))
            {
                var rows = await DapperIO.QueryAsync<ClinicalSummaryProblemData>(_connection, sql, new { ActIDs = actIDsBatch }, _transaction, 60).ConfigureAwait(false);
                problems.AddRange(rows);
            }
            return problems;
        }

        /// <summary>
        /// Reads medications through ActMedicamentList. Unlike the patient-level query, it keeps
        /// any state except 99, applies no end-date filter and returns no Indications; here the
        /// collate clause sits on the Medicament join itself.
        /// </summary>
        private async Task<List<ClinicalSummaryMedicationData>> ReadActMedications(IEnumerable<string> summaryActIDs)
        {
            var filteredActIDs = NormalizeActIDs(summaryActIDs);

            var medications = new List<ClinicalSummaryMedicationData>();
            if (filteredActIDs.Length == 0) return medications;

            var sql = @"
SELECT
    actMedicament.ActID,
    medicament.EntityID,
    medicament.Quantity,
    medicament.Units,
    medicament.Route,
    medicament.Observation AS Observations,
    COALESCE(
        TRY_CONVERT(datetime, medicament.FromDate, 126),
        TRY_CONVERT(datetime, medicament.FromDate, 103),
        TRY_CONVERT(datetime, medicament.FromDate)
    ) AS DateFrom,
    COALESCE(
        TRY_CONVERT(datetime, medicament.ToDate, 126),
        TRY_CONVERT(datetime, medicament.ToDate, 103),
        TRY_CONVERT(datetime, medicament.ToDate)
    ) AS DateTo,
    COALESCE(NULLIF(medicament.ExtCode_CodeValue, ''), NULLIF(medicament.CE_CodeValue, '')) AS Code,
    NULLIF(medicament.PrincipioAct_Descr, '') AS StoredDescription,
    medicament.State
FROM ActMedicamentList actMedicament WITH (NOLOCK)
INNER JOIN Medicament medicament WITH (NOLOCK) ON medicament.EntityID " + _collateClause + @" = actMedicament.EntityID " + _collateClause + @"
WHERE actMedicament.ActID IN @ActIDs
    AND (medicament.State IS NULL OR medicament.State <> 99)
ORDER BY actMedicament.ActID, DateFrom DESC
OPTION (RECOMPILE);";
            foreach (string[] actIDsBatch in SplitActIDs(filteredActIDs))
            {
                var rows = await DapperIO.QueryAsync<ClinicalSummaryMedicationData>(_connection, sql, new { ActIDs = actIDsBatch }, _transaction, 60).ConfigureAwait(false);
                medications.AddRange(rows);
            }
            return medications;
        }

        /// <summary>
        /// Recupera el primer profesional asociado a cada acción mediante Participation.ParticipationType = 998,
        /// ordenando por EntRoleID y navegando desde EntityRole hasta Person con LEFT JOIN.
        /// </summary>
        public async Task<IDictionary<string, string>> GetProfessionals(IEnumerable<string> actIDs)
        {
            // Applies the same trimming, blank removal and case-insensitive de-duplication as
            // NormalizeActIDs; null or empty input returns an empty dictionary without querying.
            var filteredActIDs = actIDs == null ? Array.Empty<string>() : actIDs.Where(actID => !string.IsNullOrWhiteSpace(actID)).Select(actID => actID.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (filteredActIDs.Length == 0)
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // ROW_NUMBER conserva sólo el primer rol ordenado por identificador, incluso cuando una
            // acción tiene múltiples profesionales (participationType 998).
            const string sql = @"
;WITH RankedProfessionals AS
(
    SELECT
        professionalParticipation.ActID,
        LTRIM(RTRIM(
            ISNULL(professionalPerson.SurNames, '') +
            CASE
                WHEN ISNULL(professionalPerson.SurNames, '') <> ''
                    AND ISNULL(professionalPerson.Names, '') <> '' THEN ', '
                ELSE ''
            END +
            ISNULL(professionalPerson.Names, '')
        )) AS Professional,
        ROW_NUMBER() OVER
        (
            PARTITION BY professionalParticipation.ActID
            ORDER BY professionalParticipation.EntRoleID
        ) AS RowNumber
    FROM Participation professionalParticipation WITH (NOLOCK)
    INNER JOIN EntityRole professionalRole WITH (NOLOCK)
        ON professionalRole.EntRoleID = professionalParticipation.EntRoleID
    LEFT JOIN Person professionalPerson WITH (NOLOCK)
        ON professionalPerson.EntityID = professionalRole.EntityID
    WHERE professionalParticipation.ActID IN @ActIDs
        AND professionalParticipation.ParticipationType = 998
)
SELECT ActID, Professional
FROM RankedProfessionals
WHERE RowNumber = 1
OPTION (RECOMPILE);";

            // Times only this lookup. Its log lines pass patient id 0, so FormatDatabaseLog leaves
            // out the patient part.
            var fallbackStopwatch = Stopwatch.StartNew();
            try
            {
                var rows = new List<ClinicalSummaryActProfessionalData>();
                foreach (string[] actIDsBatch in SplitActIDs(filteredActIDs))
                {
                    // Runs one query per batch of up to 900 IDs.
                    rows.AddRange(await DapperIO.QueryAsync<ClinicalSummaryActProfessionalData>(_connection, sql, new { ActIDs = actIDsBatch }, _transaction, 60).ConfigureAwait(false));
                }
                // Names come back as "Surnames, Names", with the comma only when both parts are
                // non-empty. If an act's first-ranked participant has no Person row or has empty
                // names, the value is empty, is dropped here, and the act gets no key even if
                // another professional on it has a name. Keys are trimmed and case-insensitive,
                // and the first row wins if an ID repeats.
                var professionals = rows.Where(row => row != null && !string.IsNullOrWhiteSpace(row.ActID) && !string.IsNullOrWhiteSpace(row.Professional))
                    .GroupBy(row => row.ActID.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(group => group.Key, group => group.First().Professional, StringComparer.OrdinalIgnoreCase);
                fallbackStopwatch.Stop();
                Logger.Info(FormatDatabaseLog(0, $"Fallback profesionales completado. ActIDs={filteredActIDs.Length}, Professionals={professionals.Count}, ElapsedMs={fallbackStopwatch.ElapsedMilliseconds}."));
                return professionals;
            }
            catch (System.Data.SqlClient.SqlException sqlException)
            {
                fallbackStopwatch.Stop();
                // Only SqlException is logged here; it is rethrown unchanged.
                Logger.Error(FormatDatabaseLog(0, $"Error SQL en fallback profesionales. ActIDs={filteredActIDs.Length}, ElapsedMs={fallbackStopwatch.ElapsedMilliseconds}, SqlNumber={sqlException.Number}."));
                throw;
            }
        }

        /// <summary>
        /// Null input becomes an empty array. Example: [" A1", "a1 ", " ", "B2"] gives ["A1",
        /// "B2"], keeping the first spelling of case variants.
        /// </summary>
        private static string[] NormalizeActIDs(IEnumerable<string> actIDs)
        {
            return (actIDs ?? Enumerable.Empty<string>())
                .Where(actID => !string.IsNullOrWhiteSpace(actID))
                .Select(actID => actID.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Lazy iterator that normalizes again, so raw lists still produce clean batches. An empty
        /// list yields no batches, so callers' loops run zero times; 1,801 IDs yield batches of
        /// 900, 900 and 1.
        /// </summary>
        private static IEnumerable<string[]> SplitActIDs(IEnumerable<string> actIDs)
        {
            var normalizedActIDs = NormalizeActIDs(actIDs);
            for (var index = 0; index < normalizedActIDs.Length; index += MaximumActIDsPerQuery)
            {
                yield return normalizedActIDs.Skip(index).Take(MaximumActIDsPerQuery).ToArray();
            }
        }

        private static string FormatDatabaseLog(int patientEntRoleID, string message)
        {
            var traceId = LogicalThreadContext.Properties[TracePropertyName]?.ToString();
            // A patient id of zero or less omits the patient part, as in GetProfessionals.
            var patientContext = patientEntRoleID > 0 ? $", PatientEntRoleId={patientEntRoleID}" : string.Empty;
            // Example: trace id "abc", patient 42 and message "m" give "TraceId=abc,
            // PatientEntRoleId=42. m".
            return "TraceId=" + (string.IsNullOrWhiteSpace(traceId) ? "unavailable" : traceId) + patientContext + ". " + message;
        }
    }
}
