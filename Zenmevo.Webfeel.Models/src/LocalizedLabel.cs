/*
 * A language code and its label text, serialized by Newtonsoft.Json as "Lang" and "Label".
 */
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    public class LocalizedLabel
    {
        [JsonProperty("Lang")]
        public string Lang { get; set; }

        [JsonProperty("Label")]
        public string Label { get; set; }
    }
}
