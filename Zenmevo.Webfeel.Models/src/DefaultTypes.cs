namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Codes the acts are written with by default.
    /// </summary>
    public static class DefaultTypes
    {
        /// <summary>
        /// Participation.ParticipationType: the patient is 10 or 11 and the author (a user) 998,
        /// as the prescription mail reads them; the active performer (an agendable) takes the
        /// agendable role, 200.
        /// </summary>
        public enum ParticipationType
        {
            MainComplement = 10,
            SecondaryComplement = 11,
            Active = 200,
            Author = 998
        }
    }
}
