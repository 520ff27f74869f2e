/*
 * Audit row with timestamp, user, type, an entity key as either an integer or a string, the
 * operation, XML and plain payloads, and a success flag.
 */
using System;
using Zenmevo.Webfeel.Models.Messaging;

namespace Zenmevo.Webfeel.Models.Models
{
    public class LogItem
    {
        public int ID { get; set; }

        public DateTime Timestamp { get; set; }

        public string Usuario { get; set; }

        public string Tipo { get; set; }

        public int? IntID { get; set; }

        public string StringID { get; set; }

        public string Operacion { get; set; }

        public string XMLData { get; set; }

        public string Data { get; set; }

        public bool Success { get; set; }
    }
}
