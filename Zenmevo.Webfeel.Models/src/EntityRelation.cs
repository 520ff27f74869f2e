/*
 * Holds a relation between two entities and their roles, with a type, validity dates and XML text
 * that is parsed on demand.
 */
using Zenmevo.Webfeel.Models.Entities;
using Newtonsoft.Json;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models
{
    public class EntityRelation
    {
        public int IdRelation { get; set; }
        public string EntityID { get; set; }
        public int? RolID { get; set; }
        public IEntityRole EntityRole { get; set; }
        public string EntityRelatedID { get; set; }
        public int? RolRelatedID { get; set; }
        public IEntityRole EntityRoleRelated { get; set; }
        public string XMLData { get; set; }
        XDocument _xml;
        public XDocument ParsedXML {
            get
            {
                // Parses once and caches the result. Blank XMLData gives null and is tried again
                // on the next read. After a successful parse, later changes to XMLData are not
                // reflected.
                if (_xml == null && !string.IsNullOrWhiteSpace(XMLData))
                {
                    _xml = XDocument.Parse(XMLData);
                }
                return _xml;
            }
        }
        public string RelationType { get; set; }
        public System.DateTime? DateFrom { get; set; }
        public System.DateTime? DateTo { get; set; }
    }
}
