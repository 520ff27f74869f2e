/*
 * Person extended with a registration identifier, an address and specialities; the Webfeel
 * conversions fill only the inherited Person fields.
 */
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models.Persons
{
    public class Practitioner : Person
    {
        public GenericIdentifier Registration { get; set; }
        public Address Address { get; set; }
        public IEnumerable<Entities.MedicalSpeciality> MedicalSpecialities { get; set; }
    }
}
