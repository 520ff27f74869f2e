/*
 * Holds the restriction facets of a schema type as strings, plus the list of allowed enumeration
 * values.
 */
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Schemas
{
    public class SchemaItemTypeInfo
    {
        public string TypeName { get; set; }
        /// <summary>
        /// Facet values are kept as text and are not parsed or checked here.
        /// </summary>
        public string Length { get; set; }
        public string MinLength { get; set; }
        public string MaxLength { get; set; }
        public string Pattern { get; set; }
        public string MaxInclusive { get; set; }
        public string MaxExclusive { get; set; }
        public string MinInclusive { get; set; }
        public string MinExclusive { get; set; }
        public string FractionDigits { get; set; }
        public string TotalDigits { get; set; }
        public string Whitespace { get; set; }

        private List<Enumeration> enumeration;
        public List<Enumeration> Enumeration => enumeration;
        public void SetEnumeration(List<Enumeration> value)
        {
            enumeration = value;
        }

        /// <summary>
        /// Starts with an empty list, so Enumeration is not null until SetEnumeration replaces it
        /// with the list passed in, which may itself be null.
        /// </summary>
        public SchemaItemTypeInfo()
        {
            enumeration = new List<Enumeration>();
        }
    }
}
