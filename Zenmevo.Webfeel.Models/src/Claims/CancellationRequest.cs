/*
 * Holds one cancellation of an earlier authorization: its ID, UID, start time, user, observations
 * and the responses received. It references both the original authorization request and the
 * response.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.Webfeel.Models.Claims
{
    public class CancellationRequest
    {
        public int ID { get; set; }
        public string UID { get; set; }
        public DateTime RequestStartTime { get; set; }
        //Autorizacion
        public int AuthorizationID { get; set; }
        public AuthorizationRequest AuthorizationRequest { get; set; }
        public AuthorizationResponse AuthorizationResponse { get; set; }
        //UserPab
        public string UserID { get; set; }
        //Observaciones
        public string Observations { get; set; }

        /// <summary>
        /// Each response points back to this request through CancellationRequest. When both sides
        /// are filled in, the object graph is cyclic.
        /// </summary>
        public IEnumerable<CancellationResponse> Responses { get; set; }
    }
}
