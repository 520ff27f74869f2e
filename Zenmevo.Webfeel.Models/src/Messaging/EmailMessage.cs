/*
 * Email payload for IMessage with subject, body, HTML flag, sender, recipient lists, attachment
 * entries and inline images.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Messaging
{
    public class EmailMessage : IMessage
    {
        public int ID { get; set; }

        public string Type { get; set; }
        
        public string Subject { get; set; }

        public string Body { get; set; }

        public bool IsHtml { get; set; }

        public string Sender { get; set; }
        
        public IEnumerable<string> RecipientAdresses { get; set; }

        public IEnumerable<string> Recipients { get; set; }

        public IEnumerable<string> Attachments { get; set; }

        public List<EmbeddedImage> EmbeddedImages { get; set; }
    }

    /// <summary>
    /// Inline image referenced by ContentId; MimeType defaults to image/jpeg, so any other format
    /// has to set it explicitly.
    /// </summary>
    public class EmbeddedImage
    {
        public string ContentId { get; set; }

        public byte[] Data { get; set; }

        public string MimeType { get; set; } = "image/jpeg";
    }
}
