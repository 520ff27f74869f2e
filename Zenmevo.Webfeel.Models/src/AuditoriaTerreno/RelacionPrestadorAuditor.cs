/*
 * Holds one relation between two entities, each with an optional role. It also carries XML data as
 * a raw string, a relation type, and an open-ended validity range.
 */
using System;

namespace Zenmevo.Webfeel.Models.AuditoriaTerreno
{
    public class RelacionPrestadorAuditor
    {
        public int IdRelation { get; set; }
        public string EntityID { get; set; }
        public int? RolID { get; set; }
        public string EntityRelatedID { get; set; }
        public int? RolRelatedID { get; set; }
        public string XMLData { get; set; }
        public string RelationType { get; set; }
        /// <summary>
        /// DateFrom and DateTo are both nullable, so either end of the range can be missing.
        /// </summary>
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
        public string Descripcion { get; set; }
    }
}
