/*
 * Handles acts for the service layer: it inserts acts, links acts through typed relations, and
 * deletes an act together with its dependents. Inserts can come from a ready Act or from a DTO
 * whose XML or JSON content is parsed and checked against the act type's XSD. Deletion also
 * removes relations, problems and medicaments inside one transaction and writes an audit entry at
 * each step. The fields _actIO and _actRelsIO share the context's connection and follow its
 * transaction through the TransactionChangedEventHandler subscription, while Insert and DeleteAct
 * build fresh access objects right after opening their own transaction. The one-argument
 * InsertDTOAsync finds the previous version itself, then passes it to the two-argument overload,
 * which ends in Insert.
 */
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.ValdeRix.Services.Schemas;
using Zenmevo.ValdeRix.Util;
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.DTO;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.Turnos;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Zenmevo.Webfeel;
using Zenmevo.Webfeel.Models.Models;

namespace Zenmevo.ValdeRix.Services
{
    public class ActService : ServiceWithDbContext
    {
        /// <summary>
        /// Named logger used only by DeleteAct's audit events, so those entries can be configured
        /// apart from the class-level logger used by the XSD handler.
        /// </summary>
        static readonly log4net.ILog ActDeletionLogger = log4net.LogManager.GetLogger("ActDeletion");

        /// <summary>
        /// Servicio de acceso a datos de instancias Act
        /// </summary>
        private protected ActIO _actIO;

        /// <summary>
        /// Relation data access on the same connection; SetTransaction keeps its transaction in
        /// step with _actIO.
        /// </summary>
        private protected ActRelsIO _actRelsIO;

        /// <summary>
        /// Supplies the schema folder for XSD validation and the act type ID that triggers the
        /// odontogram deletion step.
        /// </summary>
        private protected readonly WebfeelSettings _webfeelSettings;

        /// <summary>
        /// Servicio de negocio con acto
        /// </summary>
        /// <param name="webfeelSettings">Configuración global. Defaults para definiciones globales de TypeIDs</param>
        public ActService(DBContext dBContext, WebfeelSettings webfeelSettings = null) : base(dBContext)
        {
            _actIO = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            _actRelsIO = new ActRelsIO(_dbContext.Connection, _dbContext.Transaction);
            // Whenever the context switches transaction, both field access objects are re-pointed;
            // the finalizer removes this subscription.
            _dbContext.TransactionChangedEventHandler += SetTransaction;

            // Callers that pass only the context, such as AttachmentsService, get the global
            // configuration.
            _webfeelSettings = webfeelSettings ?? AppConfig.Instance.WebfeelSettings;
        }

        /// <summary>
        /// Event handler; reads the transaction from the context at call time, not from the event
        /// arguments.
        /// </summary>
        public void SetTransaction(object sender, EventArgs e)
        {
            _actIO.SetTransaction(_dbContext.Transaction);
            _actRelsIO.SetTransaction(_dbContext.Transaction);
        }

        /// <summary>
        /// Obtiene una instancia del servicio a partir de un Act.ID
        /// </summary>
        [Obsolete("Reemplazar por el método igual a este que ya existe en ActRepository")]
        public Act Get(string actID) => _actIO.Get(actID);

        /// <summary>
        /// Obtiene una instancia del servicio a partir de un Act.SequenceID
        /// </summary>
        [Obsolete("Reemplazar por el método igual a este que ya existe en ActRepository")]
        public Act Get(int actSequenceID) => _actIO.Get(actSequenceID);

        /// <summary>
        /// Obtiene la última versión de un acto buscando una relación de tipo provista.
        /// </summary>
        [Obsolete("Reemplazar por el método igual a este que ya existe en ActRepository")]
        public Act GetLastVersion(string actID)
        {
            return _actIO.GetLastVersion(actID, 2);
        }

        /// <summary>
        /// Obtiene una instancia de acto del tipo pedido a partir de un ActID filtrando por una relacion histórica
        /// </summary>
        [Obsolete("Reemplazar por el método igual a este que ya existe en ActRepository")]
        public IEnumerable<Act> GetRelated(string actID, int actTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent, int relHijo = (int)Act.Relationships.ComponentOf)
        {
            return _actIO.GetRelated(actID, actTypeID, relHistorico, relHijo);
        }

        /// <summary>
        /// Obtiene una instancia de acto del tipo pedido a partir de un ActID filtrando por una relacion histórica
        /// </summary>
        [Obsolete("Reemplazado por el método de ActRepository")]
        public IEnumerable<Act> GetRelatedWithParticipation(string actID, int actTypeID, int relHistorico = (int)Act.Relationships.HistoryComponent, int relHijo = (int)Act.Relationships.ComponentOf) =>
            _actIO.GetRelatedWithParticipation(actID, actTypeID, relHistorico, relHijo);

        /// <summary>
        /// Obtiene la historia de un acto a partir de una relación hitorico
        /// </summary>
        [Obsolete("Reemplazado por el método de ActRepository")]
        public IEnumerable<Act> GetHistory(string actID)
        {
            return _actIO.GetHistory(actID, 2);
        }

        /// <summary>
        /// Persiste un acto en db y en XML
        /// </summary>
        /// <param name="act">Acto nuevo</param>
        /// <param name="actIDAnterior">ID del acto anterior que modifica (para versiones de un acto)</param>
        /// <returns>ID interno del acto</returns>
        public int Insert(Act act, string actIDAnterior = null)
        {
            // Checked before opening a transaction, so a null act never leaves one open.
            if (act == null) throw new ArgumentNullException(nameof(act));

            // Insert owns its transaction: it begins here and commits below, so callers must not
            // expect to roll the insert back afterwards.
            _dbContext.BeginTransaction();

            // Built after BeginTransaction so both access objects carry the transaction just
            // opened rather than whatever the fields hold.
            var actIO = new ActIO(_dbContext.Connection, _dbContext.Transaction);
            var actRelsIO = new ActRelsIO(_dbContext.Connection, _dbContext.Transaction);

            // The returned sequence ID is the method's result; the act's ActID is used below to
            // link versions.
            int secID = actIO.Insert(act);

            //si tenemos el acto anterior relacionamos con el nuevo
            if (!string.IsNullOrWhiteSpace(actIDAnterior))
            {
                // Only runs for a non-blank previous ID; it ties the new act to the version it
                // replaces.
                actRelsIO.UpdateRelation(act.ActID, actIDAnterior);
            }

            _dbContext.CommitTransaction();

            return secID;
        }

        /// <summary>
        /// Persiste un acto en db y en XML
        /// </summary>
        public async Task<Act> InsertDTOAsync(NewActDTO newAct)
        {
            string actIDAnterior = null;

            var webfeelRepo = new WebfeelRepository(_dbContext);

            // Only a MainComplement participation with a positive EntRoleID triggers the
            // previous-version lookup; with no participations, no such participation, or a null or
            // zero role, actIDAnterior stays null.
            var actPatient = newAct.Participations?.FirstOrDefault(p => p.ParticipationType == (int)DefaultTypes.ParticipationType.MainComplement);
            if (actPatient?.EntRoleID > 0)
            {
                var actType = await webfeelRepo.ActTypes.GetAsync(newAct.ActTypeID).ConfigureAwait(false);
                //traemos el acto anterior si es de evolución
                if (actType.ActoUnico == '1')
                {
                    var actAnterior = webfeelRepo.Acts.GetLastVersion(actPatient.EntRoleID, (int)DefaultTypes.ParticipationType.MainComplement, newAct.ActTypeID);

                    actIDAnterior = actAnterior?.ActID;
                }
            }

            return await InsertDTOAsync(newAct, actIDAnterior).ConfigureAwait(false);
        }

        public async Task<bool> RefreshActDTOAsync(string idStudy, string dataxml)
        {
            return await _actIO.UpdateImage(idStudy, dataxml);
        }

        /// <summary>
        /// Persiste un acto en db y en XML
        /// </summary>
        public async Task<Act> InsertDTOAsync(NewActDTO newAct, string ActIDAnterior)
        {
            // Validation order: null DTO, then missing content, then unset date, then parsing,
            // then act type, then schema; the first failure stops the insert before anything is
            // written.
            if (newAct == null) throw new ArgumentNullException(nameof(newAct));

            // At least one of XMLData or JSONData must be non-blank; when both are given, the XML
            // branch below wins and JSONData is ignored.
            if (string.IsNullOrWhiteSpace(newAct.XMLData) && string.IsNullOrWhiteSpace(newAct.JSONData))
            {
                throw new BusinessException("Content must be supplied");
            }

            // DateTime.MinValue is the default of an unset DateTime, so a DTO without a date is
            // rejected.
            if (newAct.DateFrom == DateTime.MinValue)
            {
                throw new BusinessException("Invalid DateFrom");
            }

            XDocument xml;
            if (!string.IsNullOrWhiteSpace(newAct.XMLData))
            {
                try
                {
                    xml = XDocument.Parse(newAct.XMLData);
                }
                catch (XmlException)
                {
                    throw new BusinessException("Invalid XML content");
                }
            }
            else
            {
                try
                {
                    // Newtonsoft needs a single top-level property to form the root; for example
                    // {"ACT":{"A":"1"}} becomes <ACT><A>1</A></ACT>, while several top-level
                    // properties raise a JsonSerializationException, a JsonException, and are
                    // reported as invalid JSON.
                    xml = JsonConvert.DeserializeXNode(newAct.JSONData);
                }
                catch (JsonException)
                {
                    throw new BusinessException("Invalid JSON content");
                }
            }

            Act act = newAct.ToAct();
            // The parsed document, not the raw string, is what gets stored with the act.
            act.XMLData = xml;

            WebfeelRepository _webfeelRepo = new WebfeelRepository(_dbContext);

            try
            {
                // An InvalidOperationException from the lookup is reported to the caller as an
                // invalid act type.
                var at = await _webfeelRepo.ActTypes.GetAsync(newAct.ActTypeID).ConfigureAwait(false);

                act.XSDPath = at.ActTypeSchema;
            }
            catch (InvalidOperationException)
            {
                throw new BusinessException("Invalid ActType");
            }

            // Acts whose type has no schema path are stored without validation.
            if (!string.IsNullOrWhiteSpace(act.XSDPath))
            {
                XmlSchemaSet schemaSet = XSD.ReadSchemaSet(act.XSDPath, _webfeelSettings.Paths.Schemas);

                // The first schema's target namespace is applied to the payload root so that
                // unqualified elements can match the schema; validation runs on the new document
                // doc, not on act.XMLData.
                string defaultNamespace = XSD.GetFirstSchema(schemaSet).TargetNamespace;

                var doc = new XDocument(XML.WithDefaultXmlNamespace(xml.Root, defaultNamespace));

                doc.Validate(schemaSet, xsdValidationEventHandler);
            }

            // Insert opens and commits its own transaction; its sequence ID is discarded and the
            // populated act is returned instead.
            Insert(act, ActIDAnterior);

            return act;
        }

        /// <summary>
        /// Throws on the first validation event of any severity, so a warning aborts the insert
        /// just like an error; severity only chooses the log level.
        /// </summary>
        static void xsdValidationEventHandler(object sender, ValidationEventArgs e)
        {
            log4net.ILog logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

            if (e.Severity == XmlSeverityType.Warning)
            {
                logger.Warn("Warning al validar acto contra el XSD: " + e.Message);
            }
            else if (e.Severity == XmlSeverityType.Error)
            {
                logger.Error("Warning al validar acto contra el XSD: " + e.Message);
            }

            throw new BusinessException("Invalid act data");
        }

        /// <summary>
        /// Actualiza un acto
        /// </summary>
        [Obsolete("Reemplazar por el método igual a este que ya existe en ActRepository")]
        public void UpdateAct(Act act)
        {
            _actIO.Update(act);
        }

        /// <summary>
        /// Persiste una relación en BD
        /// </summary>
        public void CreateRelation(ActRel actRel)
        {
            // Every field is required: both act IDs and Negation non-blank and RelTypeID positive;
            // otherwise an ArgumentException is thrown and nothing is written.
            if (actRel == null || string.IsNullOrWhiteSpace(actRel.ActIDOrigin) || string.IsNullOrWhiteSpace(actRel.ActIDTarget) || actRel.RelTypeID <= 0 || string.IsNullOrWhiteSpace(actRel.Negation))
            {
                throw new ArgumentException(Textos.DatosIncompletos);
            }

            _actRelsIO.InsertRelation(actRel.ActIDOrigin, actRel.ActIDTarget, actRel.RelTypeID, actRel.Negation);
        }

        /// <summary>
        /// Defaults create a component (3), non-negated relation, the form used when attaching files
        /// to a parent act.
        /// </summary>
        public void CreateRelation(string ActIDOrigin, string ActIDTarget, int RelTypeID = (int)Act.Relationships.ComponentOf, string Negation = "N")
        {
            // Same checks as the ActRel overload, applied to the individual arguments.
            if (string.IsNullOrWhiteSpace(ActIDOrigin) || string.IsNullOrWhiteSpace(ActIDTarget) || RelTypeID <= 0 || string.IsNullOrWhiteSpace(Negation))
            {
                throw new ArgumentException(Textos.DatosIncompletos);
            }

            _actRelsIO.InsertRelation(ActIDOrigin, ActIDTarget, RelTypeID, Negation);
        }

        /// <summary>
        /// Fills in the Agendable and Especialidad objects for entries whose IDs are non-zero,
        /// mutating the given instances and returning them in a new list; null input gives an empty
        /// list.
        /// </summary>
        public IEnumerable<Derivacion> CompletarDatos(IEnumerable<Derivacion> derivaciones)
        {
            var webfeelRepo = new WebfeelRepository(_dbContext);

            List<Derivacion> derivacionesCompletada = new List<Derivacion>();

            if (derivaciones != null)
            {
                foreach (var derivacion in derivaciones)
                {
                    if (derivacion.AgendableID != 0)
                        derivacion.Agendable = webfeelRepo.Agendables.Get(derivacion.AgendableID);

                    if (derivacion.EspecialidadID != 0)
                    {
                        derivacion.Especialidad = webfeelRepo.Especialidades.Get(derivacion.EspecialidadID);
                    }
                    derivacionesCompletada.Add(derivacion);
                }
            }

            return derivacionesCompletada;
        }

        public async Task<List<ActRel>> GetRelationsAsync(string actId)
        {
            // A blank ID returns an empty list without querying.
            if (string.IsNullOrWhiteSpace(actId))
            {
                return new List<ActRel>();
            }

            return await _actRelsIO.GetByActIds(new[] { actId }).ConfigureAwait(false);
        }

        public async Task Delete(string ActID)
        {
            await _actIO.DeleteAct(ActID).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs in two phases: a best-effort impact audit outside any transaction, then the
        /// deletion steps in one transaction. It returns true after commit; on any failure it logs,
        /// disposes the context and returns false without rethrowing. A null problemList or
        /// medicamentList makes Any throw inside the try, which also ends in false.
        /// </summary>
        public async Task<bool> DeleteAct(
            string actID,
            int actTypeID,
            IEnumerable<Problem> problemList,
            IEnumerable<Medicament> medicamentList,
            string userAlias = null,
            string traceId = null,
            string actTypeDescription = null,
            IEnumerable<int> userRoleIDs = null)
        {
            string auditPrefix = BuildDeletionAuditPrefix(traceId, userAlias, userRoleIDs, actID, actTypeID, actTypeDescription);
            List<ActRel> relaciones= new List<ActRel>();
            List<Act> relatedActs = new List<Act>();
            List<ActRel> deletedRelations = new List<ActRel>();
            bool impactAuditLoaded = false;
            int deletedProblemCount = 0;
            int deletedMedicamentCount = 0;
            // Set before each deletion step and cleared after it, so a failure log names the step
            // and entity in progress; a failure between steps logs "unknown".
            string currentDeletionOperation = null;
            string currentDeletionEntityID = null;

            try
            {
                // Fetches relations involving the act; only those where it is the origin count as
                // related acts, with blank targets and duplicates removed.
                relaciones = await _actRelsIO.GetInvolvingActIds(new[] { actID }).ConfigureAwait(false);

                var relatedActIDs = relaciones
                    .Where(relation => relation.ActIDOrigin == actID)
                    .Select(relation => relation.ActIDTarget)
                    .Where(relatedActID => !string.IsNullOrWhiteSpace(relatedActID))
                    .Distinct()
                    .ToList();
                relatedActs = _actIO.GetByActIds(relatedActIDs).ToList();
                // Set only after both queries succeed, so the final logs show whether the impact
                // data is complete.
                impactAuditLoaded = true;

                ActDeletionLogger.Info(
                    $"{auditPrefix} Event=DeletionImpactLoaded, RelationCount={relaciones.Count}, " +
                    $"Relations={FormatRelations(relaciones)}, RelatedActCount={relatedActs.Count}, " +
                    $"RelatedActs={FormatActs(relatedActs)}.");
            }
            catch (Exception ex)
            {
                // An audit failure is logged and deletion continues; relatedActs may then be empty
                // or partial in later entries.
                ActDeletionLogger.Warn(
                    $"{auditPrefix} Event=DeletionImpactAuditFailed. DeletionWillContinue=true.",
                    ex);
            }

            ActDeletionLogger.Info(
                $"{auditPrefix} Event=CoreDeletionStarted, RequestedAtUtc={DateTime.UtcNow:O}.");

            // Opened after the audit so its reads stay outside the deletion transaction.
            this._dbContext.BeginTransaction();
            try
            {
                // Fresh access object bound to the transaction just opened.
                ActIO actIO = new ActIO(_dbContext.Connection, _dbContext.Transaction);

                // Odontogram acts get an extra deletion step first; the acts logged as deleted are
                // those loaded by the audit, not results returned by this call.
                if (actTypeID == _webfeelSettings.ActTypeOdontograma)
                {
                    currentDeletionOperation = "DeleteOdontograma";
                    currentDeletionEntityID = actID;
                    await actIO.DeleteOdontograma(actID).ConfigureAwait(false);
                    currentDeletionOperation = null;
                    currentDeletionEntityID = null;
                    ActDeletionLogger.Info(
                        $"{auditPrefix} Event=RelatedActsDeletionCompleted, Reason=Odontograma, " +
                        $"RelatedActCount={relatedActs.Count}, DeletedActs={FormatActs(relatedActs)}, PendingCommit=true.");
                }

                currentDeletionOperation = "DeleteRelationsActBR";
                currentDeletionEntityID = actID;
                // The returned relations are used only for the audit entries.
                deletedRelations = await actIO.DeleteRelationsActBR(actID).ConfigureAwait(false);
                currentDeletionOperation = null;
                currentDeletionEntityID = null;

                ActDeletionLogger.Info(
                    $"{auditPrefix} Event=DependenciesDeletionCompleted, " +
                    $"DeletedRelationCount={deletedRelations.Count}, " +
                    $"DeletedRelations={FormatRelations(deletedRelations)}, PendingCommit=true.");

                // Each problem is deleted one by one with the act ID and counted, so a failure log
                // shows how many finished before it.
                if (problemList.Any())
                {
                    foreach (var itm in problemList)
                    {
                        currentDeletionOperation = "DeleteProblem";
                        currentDeletionEntityID = itm.EntityID;
                        await actIO.DeleteProblem(actID, itm.EntityID);
                        deletedProblemCount++;
                        currentDeletionOperation = null;
                        currentDeletionEntityID = null;
                        ActDeletionLogger.Info(
                            $"{auditPrefix} Event=RelatedProblemDeletionCompleted, ProblemEntityID={SanitizeLogValue(itm.EntityID)}, " +
                            "PendingCommit=true.");
                    }
                }
                // Same pattern as problems, applied to medicaments.
                if (medicamentList.Any())
                {
                    foreach (var itm in medicamentList)
                    {
                        currentDeletionOperation = "DeleteMedicament";
                        currentDeletionEntityID = itm.EntityID;
                        await actIO.DeleteMedicament(actID, itm.EntityID);
                        deletedMedicamentCount++;
                        currentDeletionOperation = null;
                        currentDeletionEntityID = null;
                        ActDeletionLogger.Info(
                            $"{auditPrefix} Event=RelatedMedicamentDeletionCompleted, MedicamentEntityID={SanitizeLogValue(itm.EntityID)}, " +
                            "PendingCommit=true.");
                    }
                }

                currentDeletionOperation = "DeleteActBR";
                currentDeletionEntityID = actID;
                // The requested act goes last, after its relations and dependent rows.
                await actIO.DeleteActBR(actID).ConfigureAwait(false);
                currentDeletionOperation = null;
                currentDeletionEntityID = null;

                ActDeletionLogger.Info(
                    $"{auditPrefix} Event=RequestedActDeletionCompleted, PendingCommit=true.");

                // Nothing is committed before this point; every earlier entry is logged as
                // PendingCommit.
                _dbContext.CommitTransaction();

                ActDeletionLogger.Info(
                    $"{auditPrefix} Event=CoreDeletionCommitted, Success=true, " +
                    $"ProblemDeletionCount={deletedProblemCount}, MedicamentDeletionCount={deletedMedicamentCount}, " +
                    $"DeletedRelationCount={deletedRelations.Count}, " +
                    $"DeletedRelations={FormatRelations(deletedRelations)}, RelatedActCount={relatedActs.Count}, " +
                    $"ImpactAuditLoaded={impactAuditLoaded}, CompletedAtUtc={DateTime.UtcNow:O}.");

                return true;
            }
            catch (Exception ex)
            {
                ActDeletionLogger.Error(
                    $"{auditPrefix} Event=CoreDeletionFailed, Success=false, " +
                    $"ProblemDeletionCompletedCount={deletedProblemCount}, " +
                    $"MedicamentDeletionCompletedCount={deletedMedicamentCount}, " +
                    $"FailedOperation={SanitizeLogValue(currentDeletionOperation) ?? "unknown"}, " +
                    $"FailedEntityID={SanitizeLogValue(currentDeletionEntityID) ?? "unknown"}, " +
                    $"ImpactAuditLoaded={impactAuditLoaded}, PendingRollback=true, " +
                    $"FailedAtUtc={DateTime.UtcNow:O}.",
                    ex);
                // The context is disposed without a commit, and the caller receives false instead
                // of the exception.
                this._dbContext.Dispose();
                return false;
            }
        }

        /// <summary>
        /// Builds the prefix shared by every deletion entry; blank values become "unknown", and a
        /// blank ActID becomes "null".
        /// </summary>
        private static string BuildDeletionAuditPrefix(
            string traceId,
            string userAlias,
            IEnumerable<int> userRoleIDs,
            string actID,
            int actTypeID,
            string actTypeDescription)
        {
            return
                $"TraceId={SanitizeLogValue(traceId) ?? "unknown"}, " +
                $"User={SanitizeLogValue(userAlias) ?? "unknown"}, " +
                $"UserRoleIDs={FormatRoleIDs(userRoleIDs)}, " +
                $"ActID={SanitizeLogValue(actID) ?? "null"}, ActTypeID={actTypeID}, " +
                $"ActTypeDesc={SanitizeLogValue(actTypeDescription) ?? "unknown"}.";
        }

        private static string FormatRoleIDs(IEnumerable<int> roleIDs)
        {
            // Role IDs are sorted ascending, so {5,2} gives "[2,5]" and null gives "[]".
            return $"[{string.Join(",", (roleIDs ?? Enumerable.Empty<int>()).OrderBy(roleID => roleID))}]";
        }

        private static string FormatRelations(IEnumerable<ActRel> relations)
        {
            // Each relation renders as "{Origin=A,Target=B,Type=3}"; a blank ID sanitizes to null
            // and prints as nothing.
            var formattedRelations = (relations ?? Enumerable.Empty<ActRel>())
                .Select(relation => $"{{Origin={SanitizeLogValue(relation.ActIDOrigin)}," +
                    $"Target={SanitizeLogValue(relation.ActIDTarget)},Type={relation.RelTypeID}}}");
            return $"[{string.Join(",", formattedRelations)}]";
        }

        private static string FormatActs(IEnumerable<Act> acts)
        {
            // Dates use FormatLogDate, so a missing value prints "null" rather than an empty
            // string.
            var formattedActs = (acts ?? Enumerable.Empty<Act>())
                .Select(act => $"{{ActID={SanitizeLogValue(act.ActID)},ActTypeID={act.ActTypeID}," +
                    $"ActDateFrom={FormatLogDate(act.ActDateFrom)},CreationDT={FormatLogDate(act.CreationDT)}," +
                    $"LastUpdateDT={FormatLogDate(act.LastUpdateDT)}}}");
            return $"[{string.Join(",", formattedActs)}]";
        }

        private static string FormatLogDate(DateTime? value)
        {
            // Round-trip "O" format with the invariant culture, giving the same text whatever the
            // server culture is.
            return value.HasValue ? value.Value.ToString("O", CultureInfo.InvariantCulture) : "null";
        }

        /// <summary>
        /// Returns null for blank input so callers can choose a fallback with ??; CR, LF and tab
        /// become spaces so each entry stays on one line.
        /// </summary>
        private static string SanitizeLogValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            string sanitized = value.Replace("\r", " ").Replace("\n", " ").Replace("\t", " ").Trim();
            // Output is capped at 200 characters after trimming; a 250-character ID keeps only its
            // first 200.
            return sanitized.Length <= 200 ? sanitized : sanitized.Substring(0, 200);
        }

        ~ActService()
        {
            // Finalizer that detaches the handler added in the constructor.
            _dbContext.TransactionChangedEventHandler -= SetTransaction;
        }
    }
}
