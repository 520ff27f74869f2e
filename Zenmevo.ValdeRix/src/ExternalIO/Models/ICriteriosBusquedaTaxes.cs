/*
 * Lookup criteria for taxes, made of a CUIT and an invoice date.
 */
using System;

namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public interface ICriteriosBusquedaTaxes
    {
        string CUIT { get; set; }
        DateTime FechaFactura { get; set; }
    }
}
