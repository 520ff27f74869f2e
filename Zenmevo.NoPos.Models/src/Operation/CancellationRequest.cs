using System;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Cancellation of an earlier authorization, identified by AuthorizationID and optionally
    /// carrying the full request.
    /// </summary>
    public class CancellationRequest
    {
        public int ID { get; set; }

        public string UID { get; set; }

        /// <summary>
        /// Fecha y hora de envío de la solicitud.
        /// </summary>
        public DateTime RequestStartTime { get; set; }

        /// <summary>
        /// RequestID de la autorización anulada
        /// </summary>
        public int AuthorizationID { get; set; }
        /// <summary>
        /// Objeto <see cref="AuthorizationRequest"/> anulado
        /// </summary>
        public AuthorizationRequest AuthorizationRequest { get; set; }

        /// <summary>
        /// Código profesional de usuario del sistema de origen (en apariencia es similar al Código de Agente)
        /// </summary>
        public string UserID { get; set; }

        /// <summary>
        /// Passed through as is in both directions of the conversion.
        /// </summary>
        public string Observations { get; set; }
    }
}
