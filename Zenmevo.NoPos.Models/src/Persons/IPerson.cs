/*
 * Defines a person by GUID, surnames, names, optional birth date, gender and a set of identifiers.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models.Persons {
    public interface IPerson {
        Guid UID { get; set; }
        String Surnames { get; set; }
        String Names { get; set; }
        DateTime? DOB { get; set; }
        String Gender { get; set; }
        IEnumerable<GenericIdentifier> Identifiers { get; set; }
    }
}
