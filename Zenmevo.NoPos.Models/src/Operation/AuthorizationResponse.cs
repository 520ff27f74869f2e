using System.Collections.Generic;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Authorization result; the statuses are nullable, unlike in ElegibilityResponse.
    /// </summary>
    public class AuthorizationResponse : BaseResponse
    {
        public bool? ElegibilityStatus { get; set; }

        public bool? IsAuthorized { get; set; }
        public decimal AuthorizedQuantity { get; set; }
        /// <summary>
        /// Iva normalizado. <c>cargo-clase</c> de la cobertura y tipo de activitad (CE, MN, RI) de paciente
        /// </summary>
        public string CondIVA { get; set; }
        /// <summary>
        /// Codido de autorización
        /// </summary>
        public string AuthorizationControlCode { get; set; }
        public string Observations { get; set; }

        /// <summary>
        /// Per-practice results, copied by reference from the back-office response.
        /// </summary>
        public List<AuthorizationPracticesResponse> AuthorizationPracticesResponse { get; set; }
    }
}
