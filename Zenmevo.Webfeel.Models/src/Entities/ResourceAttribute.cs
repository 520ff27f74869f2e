/*
 * Holds one attribute/value pair for a resource, with an optional validity window, a comment and a
 * log reference.
 */
using System;

namespace Zenmevo.Webfeel.Models.Entities
{
	public class ResourceAttribute
	{
		public int ResourceAttributeID { get; set; }
		public string Attribute { get; set; }
		public string Comment { get; set; }
		public DateTime? EndDateTime { get; set; }
		public int? LogID { get; set; }
		public int ResourceID { get; set; }
		public DateTime? StartDateTime { get; set; }
		public string Value { get; set; }
	}
}
