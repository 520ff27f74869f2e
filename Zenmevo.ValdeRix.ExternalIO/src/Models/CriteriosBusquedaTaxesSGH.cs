/*
 * Holds the CUIT and invoice date for an SGH tax lookup; ImpuestosSGHServices casts its criteria
 * argument to this type.
 */
using System;

namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class CriteriosBusquedaTaxesSGH: ICriteriosBusquedaTaxes
    {
        public string CUIT { get; set; }
        public DateTime FechaFactura { get; set; }
    }
}
