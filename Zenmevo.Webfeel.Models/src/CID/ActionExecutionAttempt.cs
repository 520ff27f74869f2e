/*
 * Records a single execution attempt with its timestamp, status and optional error message.
 */
using System;

namespace Zenmevo.Webfeel.Models.CID
{
    public class ActionExecutionAttempt
    {
        public System.DateTime Timestamp { get; set; }
        public string Status { get; set; }
        public string ErrorMessage { get; set; }
    }
}
