/*
 * Holds the AgendableQx role definition on top of RoleXmlDefinition. It has the same ten string
 * fields as AgendableXmlDefinition, plus two expiry dates and a specialty.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class AgendableQxXmlDefinition : RoleXmlDefinition
    {
        public string MatriculaTipo { get; set; }
        public string MatriculaNro { get; set; }
        public string StampSignature { get; set; }
        public string ProvinciaID { get; set; }
        public string CUIT { get; set; }
        public string StampName { get; set; }
        public string StampTitle { get; set; }
        public string Photo { get; set; }
        public string Email { get; set; }
        public string Celular { get; set; }
        /// <summary>
        /// Both expiry dates are stored as strings, not DateTime, so any date conversion happens
        /// wherever they are read.
        /// </summary>
        public string FechaVencimientoPolizaMalaPraxis { get; set; }
        public string FechaVencimientoInscripcionSSS { get; set; }
        public string Especialidad { get; set; }
    }
}
