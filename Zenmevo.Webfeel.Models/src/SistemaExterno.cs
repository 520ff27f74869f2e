/*
 * An external system registered under the SistemaExterno role, carrying a connection string, a
 * SOAP URL, BD, and an assembly and factory type for external IO.
 */
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models
{
    public class SistemaExterno: EntityRole
    {

        public SistemaExterno() : base(Zenmevo.Webfeel.Models.Enums.Roles.SistemaExterno)
        {
            
        }

        /// <summary>
        /// True only when ConnectionString has non-whitespace text; left out of JSON.
        /// </summary>
        [JsonIgnore]
        public bool TieneConnectionString => !string.IsNullOrWhiteSpace(ConnectionString);

        public string ConnectionString { get; set; }
        public string SOAPURL { get; set; }
        public string BD { get; set; }
        public string ExternalIOAssembly { get; set; }
        public string ExternalIOFactoryType { get; set; }
    }
}
