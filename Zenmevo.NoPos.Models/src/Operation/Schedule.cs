/*
 * Ties one site to its practitioners and medical specialities over a date range; both bounds are
 * nullable, so either one may be unset.
 */
using System;
using System.Collections.Generic;
using Zenmevo.NoPos.Models.Entities;
using Zenmevo.NoPos.Models.Persons;

namespace Zenmevo.NoPos.Models.Operation
{
    public class Schedule
    {
        public int ID { get; set; }

        public Entities.Site Site { get; set; }

        public IEnumerable<Practitioner> Practitioners { get; set; }

        public IEnumerable<Entities.MedicalSpeciality> MedicalSpecialities { get; set; }

        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
