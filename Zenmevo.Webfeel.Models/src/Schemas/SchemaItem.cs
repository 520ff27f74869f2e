/*
 * Base for schema elements, holding name, type, default value, labels, application info,
 * occurrence bounds, pattern, component name, coded concept and type facets.
 */
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.Models.Schemas
{
    public abstract class SchemaItem
    {
        public string ElementName { get; set; }
        public string Type { get; set; }
        public object DefaultValue { get; set; }
        public LocalizedLabel DefaultLabel { get; set; }
        /// <summary>
        /// Prefers DefaultLabel, then the first entry of Labels. It is null when neither gives a
        /// label, including when Labels is empty or null.
        /// </summary>
        public string Label => DefaultLabel?.Label ?? Labels?.FirstOrDefault()?.Label;
        public List<LocalizedLabel> Labels { get;  private set; } = new List<LocalizedLabel>();
        public void SetLabels(List<LocalizedLabel> value)
        {
            Labels = value;
        }
        /// <summary>
        /// Cannot be replaced from outside, so callers add entries to the existing list.
        /// </summary>
        public List<SchemaAppInfo> AppInfos { get; private set; } = new List<SchemaAppInfo>();
        public int MinOccurs { get; set; }
        public int MaxOccurs { get; set; }
        public string RegularExpression { get; set; }
        public string CustomComponentName { get; set; }

        public CodedConcept CodedConcept { get; set; }

        public SchemaItemTypeInfo TypeInfo { get; set; }
    }
}
