/*
 * A Json.NET converter that lets an IEsquema-typed value be deserialized by creating a concrete
 * Esquema and populating it from the JSON object, while writing is left to default serialization.
 */
using System;
using System.Dynamic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class EsquemaJsonConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Json.NET serializes normally and never calls WriteJson, which
        /// throws only if invoked directly.
        /// </summary>
        public override bool CanWrite => false;
        public override bool CanRead => true;

        /// <summary>
        /// Matches only the interface type itself, so properties declared as Esquema are
        /// deserialized without this converter.
        /// </summary>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(IEsquema);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new InvalidOperationException(
                "Use default serialization.");
        }

        /// <summary>
        /// existingValue is ignored and a new Esquema is always returned. JObject.Load throws when
        /// the current token is not an object, such as null or an array.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (serializer == null)
                throw new ArgumentNullException("serializer");

            // Load JObject from stream.
            JObject o = JObject.Load(reader);
            // Create target object based on JObject.
            var target = new Esquema();
            // Populate the object properties.
            serializer.Populate(o.CreateReader(), target);

            return target;
        }
    }
}
