// ActRel.cs
namespace Zenmevo.Webfeel.Models
{
    /// <summary>
    /// Directed link from ActIDOrigin to ActIDTarget; swapping them reverses the relation.
    /// </summary>
    public class ActRel
    {
        //ACTO ORIGEN
        public string ActIDOrigin { get; set; }
        //ACTO FINAL
        public string ActIDTarget { get; set; }
        //TIPO DE RELACION
        public int RelTypeID { get; set; }

        /// <summary>
        /// Kept as a string, not a bool, so its accepted values are whatever the store uses.
        /// </summary>
        public string Negation { get; set; }

    }

}
