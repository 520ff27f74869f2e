namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Clase que relaciona la participación de entidades con los actos 
    /// </summary>
    public class Participation
    {
        /// <summary>
        /// This links a person role to an act through EntRoleID and ActID, tagged with a
        /// participation type code.
        /// </summary>
        public int ParticipationType { get; set; }
        public int EntRoleID { get; set; }
        public string ActID { get; set; }
        public Entities.PersonRole PersonRole { get; set; }
    }
}
