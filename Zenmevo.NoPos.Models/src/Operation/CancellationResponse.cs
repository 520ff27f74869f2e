using System;
using Zenmevo.Webfeel.Models.Claims;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Back-office answer to a cancellation, linked to its request by CancellationRequestID.
    /// </summary>
    public class CancellationResponse
    {
        public int ID { get; set; }

        public string UID { get; set; }

        /// <summary>
        /// CancellationRequestID del CancellationRequest
        /// </summary>
        public int CancellationRequestID { get; set; }
        /// <summary>
        /// Objeto <see cref="CancellationRequest"/> anulado
        /// </summary>
        public CancellationRequest CancellationRequest { get; set; }

        /// <summary>
        /// Fecha y hora de generación de la respuesta.
        /// </summary>
        public DateTime ResponseDateTime { get; set; }

        /// <summary>
        /// Resultado de la consulta (true/false).
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Código normalizado de error de la consulta.
        /// </summary>
        public string ResponseCode { get; set; }

        /// <summary>
        /// Mensajes de error en la consulta.
        /// </summary>
        public string ResponseMessage { get; set; }
        /// <summary>
        /// Set only on conversion from the back-office response.
        /// </summary>
        public string CancellationControlCode { get; set; }
    }
}
