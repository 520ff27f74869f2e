/*
 * Message record holding a sender, command, status, destinations, retry settings and template. The
 * payload can be an XDocument or any object, next to an IMessage. Only CreationDT is set
 * automatically; the other DateTime fields stay DateTime.MinValue until assigned.
 */
using System;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Messaging
{
    public class DBMessage
    {
        public DBMessage()
        {
            // Stamps local time, not UTC, at construction; the private setter keeps outside code
            // from changing it.
            CreationDT = DateTime.Now;
        }

        public int ID { get; set; }

        public string SenderSystemID { get; set; }

        public string SenderMessageID { get; set; }

        public string Command { get; set; }

        public string Status { get; set; }

        public DateTime StatusDT { get; set; }

        public string MessageDestinations { get; set; }

        public int MessageRetries { get; set; }

        public int MessageRetryInterval { get; set; }

        public string Template { get; set; }

        public XDocument XMLData { get; set; }

        public object JSONData { get; set; }

        public DateTime CreationDT { get; private set; }

        public DateTime DeliveryDT { get; set; }

        public DateTime ExpirationDT { get; set; }

        public IMessage Mensaje { get; set; }
    }
}
