using System;

namespace Zenmevo.Webfeel.Models
{
    public abstract class ProcedimientoRealizado : Procedimiento
    {
        /// <summary>
        /// Fecha en que se informa la realización
        /// </summary>
        public DateTime Fecha { get; set; }
        /// <summary>
        /// Timestamp de la consulta, necesario para identificar los procedimientos consultados
        /// </summary>
        public DateTime TimeStamp { get; set; }
    }
}
