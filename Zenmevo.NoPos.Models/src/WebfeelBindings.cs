/*
 * Extension methods that translate addresses, requests and responses between the NoPos Operation
 * models and the Webfeel Claims models. Every method returns null for a null source and otherwise
 * copies fields one to one under new names. Conversions toward Webfeel stamp the RequestType that
 * matches the request class. Responses coming back map the Webfeel ID and UID to ResponseID and
 * ResponseUID, and ResponseMessage to Message. Cancellation conversions call the authorization
 * request conversions for their nested request, so the null handling carries through each level.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.Models.Entities;
using Zenmevo.Webfeel.Models.Turnos;
using Zenmevo.NoPos.Models.Entities;
using Zenmevo.NoPos.Models.Operation;
using System.Collections.Generic;

namespace Zenmevo.NoPos.Models
{
    public static class WebfeelBindings
    {
        /// <summary>
        /// Renames fields one to one: Direccion to StreetAddress, CodPos to PostalCode, and
        /// Localidad, Provincia and Pais to Locality, Province and Country.
        /// </summary>
        public static Address ToAddress(this Domicilio domicilio)
        {
            if (domicilio == null) return null;
            return new Address
            {
                StreetAddress = domicilio.Direccion,
                PostalCode = domicilio.CodPos,
                Locality = domicilio.Localidad,
                Province = domicilio.Provincia,
                Country = domicilio.Pais,
            };
        }

        /// <summary>
        /// Reads a Webfeel AuthorizationResponse into the eligibility shape. A null
        /// ElegibilityStatus collapses to false, so unknown and not eligible look the same here,
        /// and Request is left unset.
        /// </summary>
        public static Operation.ElegibilityResponse ToNoPosElegibilityResponse(this Webfeel.Models.Claims.AuthorizationResponse response)
        {
            if (response is null) return null;
            return new Operation.ElegibilityResponse
            {
                ResponseID = response.ID,
                ResponseUID = response.UID,
                RequestID = response.RequestID,
                Success = response.Success,
                ResponseDateTime = response.ResponseDateTime,
                ElegibilityStatus = response.ElegibilityStatus.GetValueOrDefault(),
                ResponseCode = response.ResponseCode,
                AuthorizationControlCode = response.AuthorizationControlCode,
                CondIVA = response.CondIVA,
                Message = response.ResponseMessage,
                XMLResponse = response.XMLResponse,
                JSONResponse = response.JSONResponse,
                Observations = response.Observations
            };
        }
        /// <summary>
        /// Unlike the eligibility form, keeps ElegibilityStatus and IsAuthorized nullable.
        /// AuthorizationPracticesResponse is assigned as the same list instance, not a copy, so
        /// changes made through either object show in both.
        /// </summary>
        public static Operation.AuthorizationResponse ToNoPosAuthorizationResponse(this Webfeel.Models.Claims.AuthorizationResponse response)
        {
            if (response is null) return null;
            return new Operation.AuthorizationResponse
            {
                ResponseID = response.ID,
                ResponseUID = response.UID,
                RequestID = response.RequestID,
                Success = response.Success,
                ResponseDateTime = response.ResponseDateTime,
                ElegibilityStatus = response.ElegibilityStatus,
                IsAuthorized = response.IsAuthorized,
                ResponseCode = response.ResponseCode,
                AuthorizationControlCode = response.AuthorizationControlCode,
                AuthorizedQuantity = response.AuthorizedQuantity,
                CondIVA = response.CondIVA,
                Message = response.ResponseMessage,
                XMLResponse = response.XMLResponse,
                JSONResponse = response.JSONResponse,
                Observations = response.Observations,
                AuthorizationPracticesResponse= response.AuthorizationPracticesResponse
            };
        }

        /// <summary>
        /// Stamps RequestType.AUTHORIZATION and passes Prestaciones through as MedicalPractices,
        /// sharing the same list; TestOProdu and Token travel with the request.
        /// </summary>
        public static Webfeel.Models.Claims.AuthorizationRequest ToWebfeelRequest(this Operation.AuthorizationRequest request)
        {
            if (request == null) return null;
            var webfeelRequest = new Webfeel.Models.Claims.AuthorizationRequest
            {
                TestOProdu = request.TestOProdu,
                RequestID = request.RequestID,
                RequestUID = request.RequestUID,
                RequestType = RequestType.AUTHORIZATION,
                UserID = request.UserID,
                ProviderID = request.ProviderID,
                PatientID = request.PatientID,

                RequestStartTime = request.RequestStartTime,
                HealthCoverageID = request.HealthCoverageID,
                HealthPlanID = request.HealthPlanID,
                AffiliateNumber = request.AffiliateNumber,
                Observations = request.Observations,

                EffectorID = request.EffectorID,
                MedicalSpecialityID = request.MedicalSpecialityID,
                MedicalPracticeID = request.MedicalPracticeID,
                Quantity = request.Quantity,
                SiteID = request.SiteID,

                MedicalPractices = request.Prestaciones,

                Token = request.Token,
            };

            return webfeelRequest;
        }

        /// <summary>
        /// Stamps RequestType.ELEGIBILITY and copies only properties declared on BaseRequest, so
        /// EffectorID is not carried over.
        /// </summary>
        public static Webfeel.Models.Claims.ElegibilityRequest ToWebfeelRequest(this Operation.ElegibilityRequest request)
        {
            if (request == null) return null;
            return new Webfeel.Models.Claims.ElegibilityRequest
            {
                TestOProdu = request.TestOProdu,
                RequestID = request.RequestID,
                RequestUID = request.RequestUID,
                RequestType = RequestType.ELEGIBILITY,
                UserID = request.UserID,
                ProviderID = request.ProviderID,
                PatientID = request.PatientID,

                RequestStartTime = request.RequestStartTime,
                HealthCoverageID = request.HealthCoverageID,
                HealthPlanID = request.HealthPlanID,
                AffiliateNumber = request.AffiliateNumber,
                Observations = request.Observations,
            };
        }

        /// <summary>
        /// Reverse of the authorization ToWebfeelRequest. TestOProdu, Token and Prestaciones are
        /// not set, so after a round trip they stay null.
        /// </summary>
        public static Operation.AuthorizationRequest ToNoPosRequest(this Webfeel.Models.Claims.AuthorizationRequest request)
        {
            if (request == null) return null;
            return new Operation.AuthorizationRequest
            {
                RequestID = request.RequestID,
                RequestUID = request.RequestUID,
                UserID = request.UserID,
                ProviderID = request.ProviderID,
                PatientID = request.PatientID,

                RequestStartTime = request.RequestStartTime,
                HealthCoverageID = request.HealthCoverageID,
                HealthPlanID = request.HealthPlanID,
                AffiliateNumber = request.AffiliateNumber,
                Observations = request.Observations,

                EffectorID = request.EffectorID,
                MedicalSpecialityID = request.MedicalSpecialityID,
                MedicalPracticeID = request.MedicalPracticeID,
                Quantity = request.Quantity,
                SiteID = request.SiteID,
            };
        }

        /// <summary>
        /// The nested AuthorizationRequest goes through the authorization ToWebfeelRequest, which
        /// returns null for null input, so a cancellation without one yields a null nested request.
        /// </summary>
        public static Webfeel.Models.Claims.CancellationRequest ToWebfeelRequest(this Operation.CancellationRequest request)
        {
            if (request == null) return null;
            return new Webfeel.Models.Claims.CancellationRequest
            {
                ID = request.ID,
                UID = request.UID,

                AuthorizationID = request.AuthorizationID,
                AuthorizationRequest = request.AuthorizationRequest.ToWebfeelRequest(),

                RequestStartTime = request.RequestStartTime,
                UserID = request.UserID,
                Observations = request.Observations
            };
        }
        /// <summary>
        /// Reverse of the cancellation ToWebfeelRequest, using ToNoPosRequest on the nested
        /// request; RequestStartTime is not copied and stays default(DateTime).
        /// </summary>
        public static Operation.CancellationRequest ToNoPos(this Webfeel.Models.Claims.CancellationRequest request)
        {
            if (request == null) return null;
            return new Operation.CancellationRequest
            {
                ID = request.ID,
                UID = request.UID,
                AuthorizationID = request.AuthorizationID,
                AuthorizationRequest = request.AuthorizationRequest.ToNoPosRequest(),                

                UserID = request.UserID,

                Observations = request.Observations
            };
        }

        /// <summary>
        /// Converts the response and, through ToNoPos and ToNoPosRequest, its cancellation request
        /// and that request's authorization request, with each level turning null into null.
        /// </summary>
        public static Operation.CancellationResponse ToNoPosRequest(this Webfeel.Models.Claims.CancellationResponse response)
        {
            if (response == null) return null;
            return new Operation.CancellationResponse
            {
                ID = response.ID,
                UID = response.UID,

                CancellationRequestID = response.CancellationRequestID,
                CancellationRequest = response.CancellationRequest.ToNoPos(),

                ResponseDateTime = response.ResponseDateTime,
                Success = response.Success,
                ResponseCode = response.ResponseCode,
                ResponseMessage = response.ResponseMessage,

                CancellationControlCode = response.CancellationControlCode,
            };
        }
    }
}
