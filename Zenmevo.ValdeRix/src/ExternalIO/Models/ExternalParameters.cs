/*
 * Wraps a read-only string dictionary of parameters handed to external adapters. Single keys are
 * read through GetParam, or through properties such as Externo. The whole set can instead be bound
 * to a typed object through As.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class ExternalParameters
    {
        public IReadOnlyDictionary<string, string> RawParameters { get; }

        public ExternalParameters(IReadOnlyDictionary<string, string> rawParameters)
        {
            RawParameters = rawParameters;
        }

        public string Externo => GetParam("Externo");

        /// <summary>
        /// Returns null for a missing key. RawParameters itself must be non-null, since TryGetValue
        /// is called on it directly.
        /// </summary>
        protected string GetParam(string key)
        {
            if (RawParameters.TryGetValue(key, out var value))
                return value;

            return null;
        }

        /// <summary>
        /// Round-trips through JSON: the dictionary becomes a JSON object of string values, and
        /// Json.NET then binds it to T. Unknown keys are ignored, nulls are skipped so T's defaults
        /// stay, and strings are converted where possible; for example, key IdSede with text 3 sets
        /// an int IdSede property to 3.
        /// </summary>
        public T As<T>() where T : class
        {
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(this.RawParameters),
                            new JsonSerializerSettings
                            {
                                MissingMemberHandling = MissingMemberHandling.Ignore,
                                NullValueHandling = NullValueHandling.Ignore,
                                ContractResolver = new DefaultContractResolver
                                {
                                    NamingStrategy = new DefaultNamingStrategy()
                                }
                            });
        }
    }
}
