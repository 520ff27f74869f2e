/*
 * Plain JSON model giving a module's ID, description and integer access value.
 */
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    public class ModuleAccessList
    {
        [JsonProperty("ID")]
        public int ID { get; set; }
        [JsonProperty("Description")]
        public string Description { get; set; }
        [JsonProperty("Access")]
        public int Access { get; set; }
    }
}
