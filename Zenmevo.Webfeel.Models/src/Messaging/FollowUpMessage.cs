/*
 * A follow-up contact record implementing IMessage: timing, next contact date, user, channel,
 * direction, origin, result and success. Static helpers turn a list of messages into JSON and
 * back. Both use Newtonsoft with enums as names and ISO dates, so text written by one reads back
 * through the other.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Zenmevo.Webfeel.Models.Messaging
{
    public class FollowUpMessage : IMessage
    {
        public int ID { get; set; }

        public string Type { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public IEnumerable<string> RecipientAdresses { get; set; }

        public string ForeignKey { get; set; }

        public string MessageActID { get; set; }

        public DateTime FechaHora { get; set; }

        public DateTime? FechaHoraProxContacto { get; set; }

        public string UserID { get; set; }

        public string TipoMensaje { get; set; }

        public string Via { get; set; }

        /// <summary>
        /// Direction is written to JSON as ENTRANTE or SALIENTE by the string enum converter.
        /// </summary>
        public Sentidos Sentido { get; set; }

        public string Origen { get; set; }

        public string Resultado { get; set; }

        public bool Success { get; set; }

        public enum Sentidos
        {
            ENTRANTE = 0,
            SALIENTE = 1
        }

        /// <summary>
        /// A null string returns null, not an empty list, and so does the JSON literal null. Enum
        /// values are read either by name or by number, and malformed JSON throws. T must be a
        /// concrete type that Newtonsoft can construct.
        /// </summary>
        public static List<T> ParseMessages<T>(string data) where T : IMessage
        {
            List<T> messageList = null;

            if (data != null)
            {

                messageList = JsonConvert.DeserializeObject<List<T>>(data, new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> { new StringEnumConverter() },
                    DateFormatHandling = DateFormatHandling.IsoDateFormat
                });
            }

            return messageList;
        }

        /// <summary>
        /// Leaves null properties out of the output, so a message without FechaHoraProxContacto
        /// carries no such key.
        /// </summary>
        public static string SerializeMessages<T>(IEnumerable<T> mensajes) where T : IMessage
        {
            return JsonConvert.SerializeObject(mensajes, new JsonSerializerSettings
            {
                Converters = new List<JsonConverter> { new StringEnumConverter() },
                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

    }
}
