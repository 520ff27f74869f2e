using System;
using System.Xml.Linq;

namespace Zenmevo.NoPos.Models.Operation
{
    /// <summary>
    /// Result fields shared by eligibility and authorization responses.
    /// </summary>
    public class BaseResponse
    {
        /// <summary>
        /// Identificador único interno asignado a la respuesta.
        /// </summary>
        public int ResponseID { get; set; }

        /// <summary>
        /// Identificador único de la respuesta en el sistema de origen.
        /// </summary>
        public string ResponseUID { get; set; }

        /// <summary>
        /// Identificador único de la Solicitud respondida.
        /// </summary>
        public int RequestID { get; set; }

        /// <summary>
        /// Objeto <see cref="BaseRequest"/> respondido
        /// </summary>
        public BaseRequest Request { get; set; }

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
        public string Message { get; set; }

        /// <summary>
        /// Raw reply kept in both XML and JSON form and copied through unchanged by the
        /// conversions.
        /// </summary>
        public XDocument XMLResponse { get; set; }

        public string JSONResponse { get; set; }
    }
}
