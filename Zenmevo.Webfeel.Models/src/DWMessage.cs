/*
 * Carries one message record: `IDCita`, `IDTransaccion`, `EntityID` with its `RoleID`, type,
 * status and direction strings, the payload as XML and as JSON, and nullable timestamps.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class DWMessage
    {
        public int IDMessage { get; set; }
        public int IDCita { get; set; }
        public int IDTransaccion { get; set; }
        public string EntityID { get; set; }
        public int RoleID { get; set; }
        public string MessageType { get; set; }
        public string MessageStatus { get; set; }
        /// <summary>
        /// Defaults to 0 when not set.
        /// </summary>
        public int MessageRepetition { get; set; }
        public string MessageWay { get; set; }
        public string MessageXML { get; set; }
        public string MessageJson { get; set; }
        /// <summary>
        /// Nullable, so an absent date stays null instead of becoming `DateTime.MinValue`.
        /// </summary>
        public DateTime? CreateMessage { get; set; }
        public DateTime? LastUpdateMessage { get; set; }
        public DateTime? MessageDateFrom { get; set; }
        public DateTime? MessageDateTo { get; set; }
    }
}
