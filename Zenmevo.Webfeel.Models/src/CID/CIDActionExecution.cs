/*
 * Tracks one action execution inside a case: its rule, action type, status, payloads, artifact,
 * error and attempt history. RequestPayload and ResponsePayload are typed as object, so they can
 * hold any shape. The artifact can be held as raw bytes and as a base64 string, and nothing in the
 * class keeps the two in sync. Attempts has no default value, so it stays null until it is
 * assigned.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.CID
{
    public class CIDActionExecution
    {
        public string Id { get; set; }
        public string CaseId { get; set; }
        public string RuleId { get; set; }
        public string ActionType { get; set; }
        public string Status { get; set; }
        public object RequestPayload { get; set; }
        public object ResponsePayload { get; set; }
        public byte[] Artifact { get; set; }
        public string ArtifactFileName { get; set; }
        public string ArtifactBase64 { get; set; }
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Retryable is a plain flag. The decision to retry is made wherever this record is read.
        /// </summary>
        public bool Retryable { get; set; }
        public List<ActionExecutionAttempt> Attempts { get; set; }
        public System.DateTime CreatedAt { get; set; }
        public System.DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Carries what a retry needs: the execution ID, the action type and a fresh request payload.
    /// </summary>
    public class CIDRetryActionExecutionDTO
    {
        public string ActionExecutionId { get; set; }
        public string ActionType { get; set; }
        public object RequestPayload { get; set; }
    }
}
