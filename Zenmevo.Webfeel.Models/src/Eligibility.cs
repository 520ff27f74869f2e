/*
 * Object model for HL7 v2 XML eligibility and authorization messages, mapped by XmlSerializer to
 * the urn:hl7-org:v2xml namespace. ECLAIM is the root element and holds one property per segment.
 * Each segment class maps its properties to child elements with the same names, so renaming a
 * property changes the wire format. Nested segments that are null are left out of the output,
 * while string fields initialized to empty are written as empty elements. WSResponse stands
 * outside the XML tree and carries a condensed result, such as the authorization status code and
 * the authorized quantity.
 */
using System;

using System.Xml.Serialization;

namespace Zenmevo.Webfeel.Models {
    [Serializable()]
    public static class Eligibility {
        /// <summary>
        /// Serializing an ECLAIM with XmlSerializer writes an ECLAIM root element in the HL7
        /// namespace, and deserialization expects that same root name and namespace.
        /// </summary>
        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.Xml.Serialization.XmlRootAttribute(Namespace = "urn:hl7-org:v2xml", IsNullable = false)]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIM {

            public ECLAIMMSH MSH { get; set; }

            public ECLAIMAUT AUT { get; set; }

            public ECLAIMZAU ZAU { get; set; }

            /// <summary>
            /// Written as a PRDS wrapper element with one PRD element per entry, so two providers
            /// give PRDS containing two PRD children; a null array leaves out the wrapper.
            /// </summary>
            [System.Xml.Serialization.XmlArrayItemAttribute("PRD", IsNullable = false)]
            public ECLAIMPRD[] PRDS { get; set; }

            public ECLAIMPID PID { get; set; }

            /// <summary>
            /// Unlike PRDS, no item name is set here, so the entries inside the PR1S wrapper follow
            /// XmlSerializer's default item naming.
            /// </summary>
            public PR1[] PR1S { get; set; }

            public ECLAIMMSA MSA { get; set; }

            /// <summary>
            /// DG1S, OBXS, RF1 and NTES are plain strings, so these segments travel as element text
            /// with no inner structure in this model.
            /// </summary>
            public string DG1S { get; set; }

            public string OBXS { get; set; }

            public ECLAIMEVN EVN { get; set; }

            public ECLAIMPV1 PV1 { get; set; }

            public string RF1 { get; set; }

            public ECLAIMQPD QPD { get; set; }

            public string NTES { get; set; }
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMMSH {

            /// <summary>
            /// Because of the empty-string defaults, MSH writes each of these elements even when
            /// they are unset, and they stay non-null after reading a message that lacks them.
            /// </summary>
            public string VERSION_ID { get; set; } = "";

            public string ID_CONTROL_MENSAJE { get; set; } = "";

            public string FECHAHORA { get; set; } = "";

            public string APLICACION_EMISORA { get; set; } = "";

            public string ID_SITIO_EMISOR { get; set; } = "";

            public string ACCEPT_ACK_R { get; set; } = "";

            public string APPLICATION_ACK_R { get; set; } = "";

            /// <summary>
            /// These three have no default, so they stay null until assigned and are left out of
            /// the serialized MSH until then.
            /// </summary>
            public string ID_TRANSACCION { get; set; }
            public string PROCESSING_ID { get; set; }

            public string CASODEUSO { get; set; }
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMAUT {

            public string ID_AUTORIZACION { get; set; } = "";

            public string FECHA_AUTORIZACION { get; set; } = "";

            public string FECHA_VENC_AUTORIZACION { get; set; } = "";

            /// <summary>
            /// Plan data is nested as a child element; when it is null it is left out instead of
            /// being written empty.
            /// </summary>
            public ECLAIMAUTPLAN_COBERTURA PLAN_COBERTURA { get; set; }
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMAUTPLAN_COBERTURA {

            public string ID_PLAN { get; set; }

            public string TEXTO_PLAN { get; set; }
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMZAU {

            /// <summary>
            /// ZAU and PR1 hold the same authorization fields (financier control id,
            /// preauthorization id, status code and text, fee and currency), but only ZAU defaults
            /// them to empty strings.
            /// </summary>
            public string ID_CONTROL_FINANCIADOR { get; set; } = "";

            public string ID_PREAUTORIZACION { get; set; } = "";

            public string CODIGO_ESTADO_AUTORIZACION { get; set; } = "";

            public string TEXTO_ESTADO_AUTORIZACION { get; set; } = "";

            public string VALOR_ARANCEL { get; set; } = "";

            public string VALOR_ARANCEL_MONEDA { get; set; } = "";
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMPRD {

            public string PRESTADOR_ID { get; set; } = "";

            public string PRESTADOR_TIPO_ID { get; set; } = "";

            public string MATRICULA_ORIGEN { get; set; } = "";

            public string MATRICULA_TIPO_PROFESIONAL { get; set; } = "";

            public string MATRICULA_PROVINCIA { get; set; } = "";

            public string ROL { get; set; } = "";

            public string ROL_DESCRIPCION { get; set; } = "";

            public string ESPECIALIDAD { get; set; } = "";

            public string ESPECIALIDAD_DESCRIPCION { get; set; } = "";

            public string PRESTADOR_APELLIDO { get; set; } = "";

            public string PRESTADOR_NOMBRE { get; set; } = "";

            public string PROVINCIA { get; set; } = "";
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMPID {

            public string BENEFICIARIO_ID { get; set; } = "";

            public string APELLIDO { get; set; } = "";

            public string NOMBRE { get; set; } = "";

            public string ESTADO_DE_ELEGIBILIDAD { get; set; } = "";

            public string CONDICION_IVA { get; set; } = "";

            public string DESCRIPCION_IVA { get; set; } = "";

            public ECLAIMPIDDATO_COBERTURA DATO_COBERTURA { get; set; }
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class PR1 {

            /// <summary>
            /// PR1 strings have no defaults, so unset ones are left out of the output.
            /// </summary>
            public string FECHAHORA { get; set; }

            public string SET_ID { get; set; }

            public string ID { get; set; }

            public string DESCRIPCION_PRESTACION { get; set; }

            public string NOMENCLADOR { get; set; }

            /// <summary>
            /// Decimal quantities are always written, defaulting to 0. When reading, the element
            /// text must parse as an XML decimal or deserialization fails.
            /// </summary>
            public decimal CANTIDAD_A_AUTORIZAR { get; set; }

            public decimal CANTIDAD_AUTORIZADAS { get; set; }

            public string ID_CONTROL_FINANCIADOR { get; set; }

            public string ID_PREAUTORIZACION { get; set; }

            public string CODIGO_ESTADO_AUTORIZACION { get; set; }

            public string TEXTO_ESTADO_AUTORIZACION { get; set; }

            public string VALOR_ARANCEL { get; set; }

            public string VALOR_ARANCEL_MONEDA { get; set; }
        }


        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMMSA {

            public string ID_TRANSACCION { get; set; } = "";

            public string CASODEUSO_RESPUESTA { get; set; } = "";
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMPIDDATO_COBERTURA {

            public string CODIGO { get; set; }

            public string DESCRIPCION { get; set; }
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMEVN {

            public string FECHAHORA_EVENTO { get; set; } = "";

            public string MOTIVO_EVENTO { get; set; } = "";

            public string LUGAR_EVENTO { get; set; } = "";

            public string NUMERO_ORDEN_INTERNACION { get; set; } = "";
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMPV1 {

            public string CLASE_PACIENTE { get; set; } = "";

            public string ADMISION_TIPO { get; set; } = "";

            public string LUGAR_ATENCION { get; set; } = "";

            public string SERVICIO_HOSPITALARIO { get; set; } = "";

            public string FECHAHORA_ADMISION { get; set; } = "";
        }

        [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true, Namespace = "urn:hl7-org:v2xml")]
        [System.ComponentModel.DesignerCategoryAttribute("code")]
        public class ECLAIMQPD {

            public string QUERY_NAME_ID { get; set; } = "";

            public string QUERY_NAME_TEXT { get; set; } = "";

            public string RESPONSE_STATUS { get; set; } = "";

            public string PRESTADOR_ID { get; set; } = "";

            public string FECHA_DESDE { get; set; } = "";

            public string FECHA_HASTA { get; set; } = "";

            public string PRESTACION_ID { get; set; } = "";

            public string CONTROL_FINANCIADOR { get; set; } = "";

            public string CONTROL_FINANCIADOR_PRACTICA { get; set; } = "";

            public string BENEFICIARIO_ID { get; set; } = "";
        }


        /// <summary>
        /// Carries no XML attributes; it holds a condensed outcome for callers and is not a segment
        /// of the message.
        /// </summary>
        public class WSResponse {
            public string CodEstadoAutorizacion { get; set; }
            public string Mensaje { get; set; }
            public Boolean IsAuth {
                get {
                    // Only the first character counts: a code such as B000 gives true, and a code
                    // with any other first letter gives false. The code needs at least one
                    // character, because Substring(0, 1) throws on an empty string and a null code
                    // throws on access.
                    return this.CodEstadoAutorizacion.Substring(0, 1) == "B";
                }
            }
            public string IdControlFinanciador { get; set; }
            public string CondIva { get; set; }
            public decimal CantidadAutorizada { get; set; }
            /// <summary>
            /// Nullable, so a copayment that was not reported stays null and can be told apart from
            /// a reported amount of 0.
            /// </summary>
            public decimal? CopagoInformado { get; set; }
        }

    }
}
