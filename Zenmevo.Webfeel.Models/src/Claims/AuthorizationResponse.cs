/*
 * Holds the outcome of a claims request. It has success, eligibility and authorization flags,
 * codes, the authorized quantity, VAT condition, control code, voucher, copayment and per-practice
 * results. The raw answer can be stored as both an XDocument and a JSON string.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Claims
{
    public class AuthorizationResponse
    {
        public int ID { get; set; }
        public string UID { get; set; }
        public int RequestID { get; set; }
        /// <summary>
        /// Typed as BaseRequest, so this can point to any request subclass, such as an
        /// authorization or eligibility request.
        /// </summary>
        public BaseRequest Request { get; set; }
        public DateTime ResponseDateTime { get; set; }
        public bool Success { get; set; }
        public bool? ElegibilityStatus { get; set; }
        /// <summary>
        /// ElegibilityStatus and IsAuthorized are nullable, so null means not reported, which is
        /// kept apart from false.
        /// </summary>
        public bool? IsAuthorized { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public decimal AuthorizedQuantity { get; set; }
        public string CondIVA { get; set; }
        public XDocument XMLResponse { get; set; }
        public string JSONResponse { get; set; }
        public string AuthorizationControlCode { get; set; }
        public string Observations { get; set; }
        public int? NumeroBono { get; set; }
        public decimal? Copago { get; set; }
        
        public List<AuthorizationPracticesResponse> AuthorizationPracticesResponse { get; set; } 
    }
}
