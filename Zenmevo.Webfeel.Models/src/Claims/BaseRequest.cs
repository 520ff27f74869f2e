/*
 * Serves as the abstract base shared by claims requests. It holds request identity and type, user,
 * provider, patient, start time, coverage, plan, affiliate number, observations, and the
 * per-practice request and response lists. Each referenced entity pairs an ID with an optional
 * loaded object, and its description or name is derived from that object. The derived value is
 * null while the object is unset.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Claims
{
    public abstract class BaseRequest
    {
        #region Request
        public string TestOProdu { get; set; }
        public int RequestID { get; set; }
        public XDocument XMLRequest { get; set; }
        public string RequestUID { get; set; }
        public RequestType RequestType { get; set; }
        /// <summary>
        /// Exposes RequestType as its enum name so it can be stored as a string. The getter returns
        /// ToString() of the current value.
        /// </summary>
        public string RequestTypeDB
        {
            get
            {
                return RequestType.ToString();
            }
            set
            {
                // Enum.Parse here is case-sensitive. A name that matches no member throws
                // ArgumentException, and null throws ArgumentNullException. A string that differs
                // from a member name only in letter case therefore fails.
                RequestType = (RequestType)Enum.Parse(typeof(RequestType), value);
            }
        }
        //UserPab
        public string UserID { get; set; }
        //EntidadMedica
        public int ProviderID { get; set; }
        public Prestador Provider { get; set; }
        public string ProviderDescription => Provider?.Description;
        public string ProviderExternalCode { get; set; }
        public string ProviderExternalCodeType { get; set; }
        //Paciente
        public int PatientID { get; set; }
        public Paciente Patient { get; set; }
        public string PatientName => Patient?.FullName;
        //FechaHora
        public DateTime RequestStartTime { get; set; }
        //Plan
        public int HealthCoverageID { get; set; }
        public Cobertura HealthCoverage { get; set; }
        public string HealthCoverageDescription => HealthCoverage?.Description;
        public string HealthCoverageExternalCode { get; set; }
        public int HealthPlanID { get; set; }
        public Plan HealthPlan { get; set; }
        public string HealthPlanDescription => HealthPlan?.Description;
        public string HealthPlanExternalCode { get; set; }
        public string AffiliateNumber { get; set; }
        //Observaciones
        public string Observations { get; set; }
        #endregion
        #region Response
        /// <summary>
        /// The practice request and response lists have no default and stay null until assigned.
        /// </summary>
        public List<AuthorizationPracticesRequest> AuthorizationPracticesRequest { get; set; }
        public List<AuthorizationPracticesResponse> AuthorizationPracticesResponse { get; set; }
        #endregion
    }
}
