/*
 * Groups a site, its practitioners, a default firm and additional firms; UserBindingsOLD holds
 * only one flat list of firms.
 */
using System.Collections.Generic;
using Zenmevo.NoPos.Models.Entities;
using Zenmevo.NoPos.Models.Persons;

namespace Zenmevo.NoPos.Models.Operation
{
    public class UserBindings
    {
        public Site Site { get; set; }

        public IEnumerable<Practitioner> Practitioners { get; set; }

        public Firm DefaultFirm { get; set; }

        public IEnumerable<Firm> AdditionalFirms { get; set; }
    }

    public class UserBindingsOLD
    {
        public IEnumerable<Firm> Firms { get; set; }
    }
}
