/*
 * Log entry whose raw Message is hidden from System.Text.Json output, and which writes a parsed
 * version under the "message" name instead.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenmevo.Webfeel.Models.Models
{
    public class Log4NetItem
    {
        public int ID { get; set; }

        public DateTime Date { get; set; }

        [JsonPropertyName("message")]
        [JsonIgnore]
        public string Message { get; set; }

        [JsonPropertyName("message")]
        public object ParsedMessage
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Message))
                    return null;

                // Splits once at the first ": " and parses the text after it as JSON, or the whole
                // message if there is no separator. For "Saved: {"a":1}" the result is a
                // JsonElement holding a; "Count: 5" yields the number 5. If parsing fails, the
                // full original Message, prefix included, is returned.
                var splitted = Message.Split(new[] { ": " }, 2, StringSplitOptions.None);

                var toParse = splitted.Length > 1 ? splitted[1] : splitted[0];

                try
                {
                    // Parsing into a JsonDocument first only checks that the text is valid JSON;
                    // the disposed document is not used.
                    using (var jsonDoc = JsonDocument.Parse(toParse))
                    {
                        return JsonSerializer.Deserialize<object>(toParse);
                    }
                }
                catch
                {
                    return Message;
                }
            }
        }

        public string Exception { get; set; }

        public int? TransactionId { get; set; }
    }
}
