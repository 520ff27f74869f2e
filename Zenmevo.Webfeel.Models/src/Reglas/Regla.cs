/*
 * Describes a rule with identifiers, a description, a scope, a weekday, validity dates, a state,
 * XML and JSON payloads, an author alias and a timestamp, plus the entities it applies to.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Reglas
{
    public class Regla
    {
        public int ID { get; set; }
        public Guid UID { get; set; }
        public string Description { get; set; }
        public int? ScopeID { get; set; }

        /// <summary>
        /// Kept apart from ScopeID; this class does not keep the two in step.
        /// </summary>
        public ScopeReglas Scope { get; set; }

        public int? WDay { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string State { get; set; }
        public XDocument XMLData { get; set; }
        public string JSONData { get; set; }
        public string UserAlias { get; set; }
        public DateTime TimeStamp { get; set; }

        public IEnumerable<ReglaEntity> ReglaEntities { get; set; }
    }
}
