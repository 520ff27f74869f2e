/*
 * Holds one answer to a cancellation request: success flag, code, message, control code, and the
 * raw reply as XML and JSON. It links back to the request by ID and by object.
 */
using System;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Claims
{
    public class CancellationResponse
    {
        public int ID { get; set; }
        public string UID { get; set; }
        public int CancellationRequestID { get; set; }
        public CancellationRequest CancellationRequest { get; set; }
        public DateTime ResponseDateTime { get; set; }
        public bool Success { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public string CancellationControlCode { get; set; }
        public XDocument XMLResponse { get; set; }
        public string JSONResponse { get; set; }
    }
}
