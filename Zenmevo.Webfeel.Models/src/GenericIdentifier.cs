/*
 * A type/value pair serialized by Newtonsoft.Json under the names "tipo" and "Valor", with value
 * equality on both strings.
 */
using System;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    public class GenericIdentifier : IEquatable<GenericIdentifier>
    {
        [JsonProperty("tipo")]
        public string Type { get; set; }

        [JsonProperty("Valor")]
        public string Value { get; set; }

        public bool Equals(GenericIdentifier other)
        {
            if (other == null)
                return false;
            return this.Type == other.Type &&
                this.Value == other.Value;
        }

        /// <summary>
        /// Repeats the comparison in the typed `Equals`, so the two overloads must be kept in step.
        /// </summary>
        public override bool Equals(Object obj)
        {
            var d = obj as GenericIdentifier;
            return d != null &&
                this.Type == d.Type &&
                this.Value == d.Value;
        }

        /// <summary>
        /// Combines the same two fields that `Equals` uses. A null field contributes 0.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = 1265339359;
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Type);
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Value);
            return hashCode;
        }
    }
}
