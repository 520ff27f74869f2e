/*
 * Represents a medical speciality as an entity listing its associated medical practices.
 */
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models.Entities {
    public class MedicalSpeciality : Entity {
        public IEnumerable<MedicalPractice> AssociatedPractices { get; set; }
    }
}
