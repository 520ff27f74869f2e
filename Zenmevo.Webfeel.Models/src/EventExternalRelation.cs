/*
 * Links an internal event id to an external id with a relation description and optional creation
 * time.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    public class EventExternalRelation
    {
        public int Id { get; set; }
        public string EventID { get; set; }
        public string EventRelationDescription { get; set; }
        public string ExternalId { get; set; }
        public DateTime? CreationDateTime { get; set; }
    }
}
