using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Eligibility result; ElegibilityStatus is false whenever the source status is null.
    /// </summary>
    public class ElegibilityResponse : BaseResponse
    {
        public bool ElegibilityStatus { get; set; }

        /// <summary>
        /// Iva normalizado. <c>cargo-clase</c> de la cobertura y tipo de activitad (CE, MN, RI) de paciente
        /// </summary>
        public string CondIVA { get; set; }

        /// <summary>
        /// Codido de autorización
        /// </summary>
        public string AuthorizationControlCode { get; set; }
        /// <summary>
        /// Free text copied from the back-office response.
        /// </summary>
        public string Observations { get; set; }
    }
}
