/*
 * Holds the filter used to search authorization and eligibility requests, and the flat row such a
 * search returns. QueryCriteria keeps every filter nullable or as a sequence, so each one can be
 * left unset, and several filters come both as a single ID and as a list of IDs. RequestView puts
 * into one row the request, its response with the authorization outcome, the description and
 * external code of each referenced entity, and any cancellation data.
 */
using System;
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Claims;

namespace Zenmevo.NoPos.Models.Operation
{
    public class QueryCriteria
    {
        public string UserID { get; set; }
        public RequestType? RequestType { get; set; }
        /// <summary>
        /// Computed on each read from RequestType: a set value such as RequestType.AUTHORIZATION
        /// gives "AUTHORIZATION", while a null RequestType gives an empty string rather than null.
        /// </summary>
        public string RequestTypeDB => RequestType.ToString();
        /// <summary>
        /// Single-value form of the site filter; SiteIDs is its list form, tied to it by the
        /// seealso tag.
        /// </summary>
        public int? SiteID { get; set; }

        /// <seealso cref="SiteID"/>
        public IEnumerable<int> SiteIDs { get; set; }

        /// <summary>
        /// Inclusivo: entre FechaDesde
        /// </summary>
        public DateTime? DateFrom { get; set; }
        /// <summary>
        /// Inclusivo: hasta FechaHasta
        /// </summary>
        public DateTime? DateTo { get; set; }
        public Status? Status { get; set; }
        public int? HealthCoverageID { get; set; }
        /// <summary>
        /// Single-value form; ProviderIDs is the list form, as SiteIDs is for SiteID.
        /// </summary>
        public int? ProviderID { get; set; }

        /// <seealso cref="ProviderID"/>
        public IEnumerable<int> ProviderIDs { get; set; }
        public int? EffectorID { get; set; }

        /// <seealso cref="EffectorID"/>
        public IEnumerable<int> EffectorIDs { get; set; }

        /// <summary>
        /// Criterio de búsqueda para solicitudes por paciente
        /// </summary>
        public int? PatientID { get; set; }
    }

    /// <summary>
    /// Read model with one flat row per request; each referenced entity appears as ID, description
    /// and external code side by side.
    /// </summary>
    public class RequestView
    {
        public int RequestID { get; set; }
        public string RequestUID { get; set; }
        /// <summary>
        /// Stored as text here, unlike the nullable enum in QueryCriteria; RequestTypeDB produces
        /// the matching string form.
        /// </summary>
        public string RequestType { get; set; }
        public DateTime RequestStartTime { get; set; }
        public string UserID { get; set; }

        public int ProviderID { get; set; }
        public string ProviderDescription { get; set; }
        public string ProviderExternalCode { get; set; }

        // Paciente
        public int PatientID { get; set; }
        public string PatientName { get; set; }

        public string AffiliateNumber { get; set; }

        // Cobertura

        public int HealthCoverageID { get; set; }
        public string HealthCoverageDescription { get; set; }
        public string HealthCoverageExternalCode { get; set; }

        /// <summary>
        /// Plan seleccionado por el paciente
        /// </summary>
        /// <see cref="HealthPlans.PlanID"/>
        public int? HealthPlanID { get; set; }

        /// <summary>
        /// Plan seleccionado por el paciente
        /// </summary>
        /// <seealso cref="HealthPlans.PlanDescription"/>
        public string HealthPlanDescription { get; set; }
        public string HealthPlanExternalCode { get; set; }
        
        /// <summary>
        /// Efector donde se realiza la prestación
        /// </summary>
        public int EffectorID { get; set; }
        public string EffectorDescription { get; set; }
        public string EffectorExternalCode { get; set; }

        public int MedicalSpecialityID { get; set; }
        public string MedicalSpecialityDescription { get; set; }
        public string MedicalSpecialityExternalCode { get; set; }
        public string MedicalPracticeID { get; set; }
        public string MedicalPracticeDescription { get; set; }
        public string MedicalPracticeExternalCode { get; set; }
        public decimal RequestedQuantity { get; set; }
        public string RequestObservations { get; set; }

        /// <summary>
        /// Response columns are non-nullable, so a missing response can only show up as default
        /// values such as 0 or false, never as null.
        /// </summary>
        public int ResponseID { get; set; }
        public string ResponseUID { get; set; }
        public DateTime ResponseDateTime { get; set; }
        public bool Success { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }

        /// <summary>
        /// IsAuthorized is a plain bool here, while Operation.AuthorizationResponse keeps it
        /// nullable.
        /// </summary>
        public bool IsAuthorized { get; set; }
        public decimal AuthorizedQuantity { get; set; }
        public string AuthorizationControlCode { get; set; }
        public string CondIVA { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// Cancellation columns are all nullable, so a row can carry no cancellation at all; the
        /// cancellation request and its response are kept in separate fields.
        /// </summary>
        public int? CancellationRequestID { get; set; }
        public DateTime? CancellationRequestDateTime { get; set; }
        public int? CancellationResponseID { get; set; }
        public bool? CancellationResponseSuccess { get; set; }
        public DateTime? CancellationResponseDateTime { get; set; }
    }
}
