/*
 * Holds a parsed coverage server reply: the XML, eligibility, authorization status code, message,
 * control ID, VAT condition, quantity and practices.
 */
using System.Collections.Generic;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Claims
{
    public class HLServerCoberturasResponse
    {
        public XDocument XMLResponse { get; set; }
        public bool? EstadoElegibilidad { get; set; }
        public string CodEstadoAutorizacion { get; set; }
        public string Mensaje { get; set; }
        /// <summary>
        /// True only when the code is non-empty and its first character is "B". For example, "B1"
        /// gives true, "A1" gives false, and null or "" gives false without calling Substring.
        /// </summary>
        public bool IsAuth => !string.IsNullOrEmpty(CodEstadoAutorizacion) && CodEstadoAutorizacion.Substring(0, 1) == "B";
        public string IdControlFinanciador { get; set; }
        public string CondIva { get; set; }
        public decimal CantidadAutorizada { get; set; }
        public List<Turnos.CitaPrestacion> Prestaciones { get; set; }
    }
}
