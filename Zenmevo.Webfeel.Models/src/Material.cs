/*
 * Wraps one entity id, serialized by System.Text.Json under the name "EntityID".
 */
using Zenmevo.Webfeel.Models.Entities;
using System.Text.Json.Serialization;

namespace Zenmevo.Webfeel.Models
{
    public class Material
    {
        [JsonPropertyName("EntityID")]
        public string EntityID { get; set; }
    }
}
