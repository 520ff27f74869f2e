/*
 * Describes a medical practice by UID and description, without Entity's numeric ID.
 */
using System;

namespace Zenmevo.NoPos.Models.Entities {
    public class MedicalPractice {
        public String UID { get; set; }
        public String Description { get; set; }
    }
}
