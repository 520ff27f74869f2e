/*
 * Pairs a participation type with an entity role ID. ToParticipation turns it into a Participation
 * entity for the given act ID.
 */
namespace Zenmevo.Webfeel.Models.DTO
{
    public class ParticipationDTO
    {
        public int ParticipationType { get; set; }

        public int EntRoleID { get; set; }

        public Participation ToParticipation(string actID)
        {
            return new Participation()
            {
                ActID = actID,
                ParticipationType = ParticipationType,
                EntRoleID = EntRoleID
            };
        }
    }
}
