/*
 * Describes a firm as an entity with a fiscal ID, a liable practitioner, an address and its
 * schedules.
 */
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.NoPos.Models.Persons;
using System;
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models.Entities {
    public class Firm : Entity {
        public String FiscalID { get; set; }
        public Practitioner Liable { get; set; }
        public Address Address { get; set; }
        public IEnumerable<Schedule> Schedules { get; set; }
    }
}
