/*
 * Represents a site as an entity with an address and its contacts.
 */
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models.Entities {
    public class Site : Entity {
        public Address Address { get; set; }
        public IEnumerable<Contact> Contacts { get; set; }
    }
}
