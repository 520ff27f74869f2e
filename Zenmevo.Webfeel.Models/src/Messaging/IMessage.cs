/*
 * Message data: a numeric id, a type string, subject, body and recipient addresses.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Messaging
{
    public interface IMessage
    {
        int ID { get; set; }
        string Type { get; set; }
        string Subject { get; set; }
        string Body { get; set; }
        IEnumerable <string> RecipientAdresses { get; set; }
    }
}
