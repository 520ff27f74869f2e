/*
 * Describes a service of an entity, with a numeric code, a description, XML data and mnemotecnico.
 */
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models
{
    public class Service
    {
        public string EntityID { get; set; }
        public int Code { get; set; }
        public string Description { get; set; }
        public XDocument XMLData { get; set; }
        public string mnemotecnico { get; set; }
    }
}
