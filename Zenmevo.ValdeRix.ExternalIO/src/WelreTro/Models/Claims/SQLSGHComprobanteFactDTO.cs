/*
 * Data carriers for comprobante rows on the SGH and Fenrolor side, with no logic of their own.
 * SQLSGHComprobanteFactDTO is a flat row whose HayFirma and HayAdjuntos flags only say whether a
 * signature or attachments exist, while SQLSGHComprobanteFactFullDTO carries the actual
 * Attestation and Files collection tied to a numerocomprobante and id_cita. Sucursal lists four
 * branch codes.
 */
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro.Models.Claims
{
    public class SQLSGHComprobanteFactDTO
    {
        // Campos de efector FENROLOR / SGH
        public int numerocomprobante { get; set; }
        public string servicioorigen { get; set; }
        public int historiaclinica { get; set; }
        public int obrasocialcod { get; set; }
        public string obrasocialdenominacion { get; set; }
        public string planes { get; set; }
        public string nroafiliado { get; set; }
        public string apellidoynombre { get; set; }
        public string sexo { get; set; }
        public int numerador { get; set; }
        public int tiporegistro { get; set; }
        public string nombreprestacion { get; set; }
        public int codigo { get; set; }
        public int subcodigo { get; set; }
        public decimal cantidad { get; set; }
        public int matriculaefector { get; set; }
        public string nombreefector { get; set; }
        public DateTime fechahoraatencion { get; set; }
        public string descripcionservicio { get; set; }
        public string condicioniva { get; set; }
        public decimal total { get; set; }
        public decimal totalobrasocial { get; set; }
        public decimal obrasocialiva { get; set; }
        public decimal totalpaciente { get; set; }
        public decimal pacienteiva { get; set; }
        public string origen { get; set; }
        public DateTime fechamovimiento { get; set; }
        public int centrofactura { get; set; }
        public string letrafactura { get; set; }
        public int numerofactura { get; set; }
        /// <summary>
        /// Typed as object, so it can hold any value, including null, and readers must cast it.
        /// </summary>
        public object id_conect_transac { get; set; }
        public int nrocomprobante_padre { get; set; }
        public string servicio_padre { get; set; }
        public int orden { get; set; }
        public string diag_nombre { get; set; }
        /// <summary>
        /// Nullable, unlike fechahoraatencion and fechamovimiento, which read DateTime.MinValue
        /// when never set.
        /// </summary>
        public DateTime? fecha_nac { get; set; }
        public string telefono { get; set; }

        // Campos Fenrolor
        public int id_cita { get; set; }
        public bool HayFirma { get; set; }
        public bool HayAdjuntos { get; set; }

    }

    
    public class SQLSGHComprobanteFactFullDTO
    {
        public int numerocomprobante { get; set; }
        public int id_cita { get; set; }
        public Attestation Firma { get; set; }
        /// <summary>
        /// Null until assigned; being an IEnumerable it may be lazily evaluated, so enumerating it
        /// more than once can repeat work.
        /// </summary>
        public IEnumerable<Files> Adjuntos { get; set; }
    }

    public class Attestation
    {
        public string dispositivo { get; set; }
        public string firma { get; set; }
    }


    /// <summary>
    /// Members take the values 0 to 3 in declaration order, so reordering them changes any stored
    /// numbers; Util.GetInstanciaFromConnectionString recognises only the bzt, cds and ssi
    /// fragments, not csr.
    /// </summary>
    public enum Sucursal { BZT, CDS, SSI, CSR }

}
