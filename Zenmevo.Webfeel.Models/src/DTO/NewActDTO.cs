/*
 * Holds the incoming data for creating an act. ToAct builds the Act entity with its type, mood,
 * dates and timestamps, then turns each ParticipationDTO into a Participation that carries the
 * same act ID string. ActMood defaults to Fact when the caller does not set it.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.DTO
{
    public class NewActDTO
    {
        public Guid? ActID { get; set; }
        
        public int ActTypeID { get; set; }
        
        public Act.ActMoodType ActMood { get; set; } = Act.ActMoodType.Fact;

        public string XMLData { get; set; }

        public string JSONData { get; set; }

        public IEnumerable<ParticipationDTO> Participations { get; set; }

        public DateTime DateFrom { get; set; }
        public DateTime? DateTo { get; set; }

        public string Diagnostico { get; set; }

        public IEnumerable<Medicament> Medicaments { get; set; }

        public IEnumerable<Zenmevo.Webfeel.Models.Models.Diagnostico> Diagnosticos { get; set; }

        public Act ToAct()
        {
            var act = new Act()
            {
                ActTypeID = ActTypeID,
                ActID = ActID.ToString(),
                ActMood = ActMood,
                ActDateFrom = DateFrom,
                ActDateTo = DateTo,
                CreationDT = DateTime.Now,
                LastUpdateDT = DateTime.Now,
                Participation = new List<Participation>()
            };

            // Participations must be non-null, because a foreach over null throws.
            foreach (var participation in Participations)
            {
                act.Participation.Add(participation.ToParticipation(act.ActID));
            }

            return act;
        }

    }
}
