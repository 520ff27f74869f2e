/*
 * Reports one action's result: its type, status, message and a free-form data dictionary.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.CID
{
    public class CIDActionOutcome
    {
        public string ActionType { get; set; }
        public string Status { get; set; }
        public string Message { get; set; }
        public Dictionary<string, object> Data { get; set; }
    }
}
