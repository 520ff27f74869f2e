/*
 * Defines a rule scope with an ID, a code, a description and optional validity dates.
 */
using System;

namespace Zenmevo.Webfeel.Models.Reglas
{
    public class ScopeReglas
    {
        public int ID { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
