/*
 * Billing plan record tying a patient and a funder's plan to a service over a validity window. It
 * also carries price list, batch, discount, notes and authorization fields. Several flags, such as
 * ConsumosReales and SoloLasFirmadas, are plain strings, so whoever reads them decides what values
 * are accepted.
 */
using System;

namespace Zenmevo.Webfeel.Models.Facturacion
{
    public class FactPlan
    {
        public string IdPlanFacturacion { get; set; }

        public string IdPaciente { get; set; }

        public string IdFinanciador { get; set; }

        public string IdPlan { get; set; }

        /// <summary>
        /// The start date is required, while VigenciaHasta, Cantidad and the price list date are
        /// nullable and may be absent.
        /// </summary>
        public DateTime VigenciaDesde { get; set; }

        public DateTime? VigenciaHasta { get; set; }

        public string IdServicio { get; set; }

        public string DescripAlternativa { get; set; }

        public int? Cantidad { get; set; }

        public string TipoProducto { get; set; }

        public string IdLote { get; set; }

        public string ConsumosReales { get; set; }

        public string SoloLasFirmadas { get; set; }

        public string IdListaPrecios { get; set; }

        public DateTime? VigListaPrecios { get; set; }
        
        public int? aFactNumero { get; set; }
        
        public decimal? descuento { get; set; }
        
        public string descuento_tipo { get; set; }
        
        public string Observaciones { get; set; }
        
        public string QueFacturar { get; set; }
        
        public string Autorizacion { get; set; }
        
        public string ActIdAutorizacion { get; set; }
    }
}
