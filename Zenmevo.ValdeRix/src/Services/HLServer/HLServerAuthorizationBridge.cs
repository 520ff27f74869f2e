/*
 * Builds ECLAIM XML request documents for the HLServer eligibility, authorization and cancellation
 * flows, sends them to a remote address and turns each XML reply into an
 * HLServerCoberturasResponse. Building and sending are separate steps. A caller first gets an
 * XDocument from one of the ObtenerXDocument methods, which map the request's fields onto
 * GetXDocument with a fixed use-case code. The caller then passes that document to Authorize,
 * CheckElegibility or CancelAuthorization, which send it through SendRequest and read the reply
 * with ParseResponse. The only shared state is the remote address and entity ID, both set once in
 * the constructor.
 */
using System;
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.IO;
using Zenmevo.ValdeRix.ExternalIO;
using Zenmevo.Webfeel.Models.Claims;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Globalization;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Services.HLServer
{
    /// <summary>
    /// Stateless apart from its two construction-time values, so every call builds its own document
    /// and its own IO object.
    /// </summary>
    public class HLServerAuthorizationBridge
    {
        /// <summary>
        /// Passed unchanged to each new HLServerIO in SendRequest; it is never validated here.
        /// </summary>
        private readonly string _remoteAddress;
        /// <summary>
        /// Neither argument is checked, so a null address only shows up when the first request is
        /// sent.
        /// </summary>
        public HLServerAuthorizationBridge(string remoteAddress, string hlserverEntityID)
        {
            this._remoteAddress = remoteAddress;
            this.HLServerEntityID = hlserverEntityID;
        }

        public string HLServerEntityID { get; }

        /// <summary>
        /// Uses case code ZQA_Z02 and forwards the practice list and token. A null coverage
        /// description becomes an empty string and a null TestOProdu becomes "T". When
        /// AuthorizationPracticesRequest is non-null, GetXDocument builds PR1 entries only from
        /// that list, and the single MedicalPracticeExternalCode and Quantity are not used for PR1.
        /// </summary>
        public XDocument ObtenerXDocumentAutorizar(AuthorizationRequest authorizationRequest)
        {
            if (authorizationRequest == null)
                throw new ArgumentNullException(nameof(authorizationRequest));

            return this.generateXml(
                authorizationRequest.RequestID,
                "ZQA_Z02",
                authorizationRequest.HealthCoverageExternalCode,
                (authorizationRequest.HealthCoverageDescription ?? ""),
                authorizationRequest.AffiliateNumber,
                authorizationRequest.ProviderExternalCode,
                authorizationRequest.ProviderExternalCodeType,
                authorizationRequest.EffectorExternalCode,
                authorizationRequest.EffectorExternalCodeType,
                authorizationRequest.MedicalSpecialityExternalCode,
                authorizationRequest.MedicalPracticeExternalCode,
                authorizationRequest.Quantity,
                authorizationRequest.TestOProdu ?? "T",
                prestaciones: authorizationRequest.AuthorizationPracticesRequest,
                token: authorizationRequest.Token);
        }

        /// <summary>
        /// Uses case code ZQI_Z01 with only coverage, affiliate and provider data. Effector,
        /// speciality and practice stay null, so the PR1S block is empty and both PRD blocks carry
        /// empty IDs and specialities, the effector type falling back to "M".
        /// </summary>
        public XDocument ObtenerXDocumentElegibilidad(ElegibilityRequest elegibilityRequest)
        {
            if (elegibilityRequest == null)
                throw new ArgumentNullException(nameof(elegibilityRequest));

            return this.generateXml(elegibilityRequest.RequestID,
                "ZQI_Z01",
                elegibilityRequest.HealthCoverageExternalCode,
                (elegibilityRequest.HealthCoverageDescription ?? ""),
                elegibilityRequest.AffiliateNumber,
                elegibilityRequest.ProviderExternalCode,
                elegibilityRequest.ProviderExternalCodeType,
                testOProdu: (elegibilityRequest.TestOProdu ?? "T"));
        }

        /// <summary>
        /// Uses case code ZQA_Z04 and reuses the original request's fields. The earlier response's
        /// AuthorizationControlCode fills the 14th positional parameter, which becomes
        /// ZAU/ID_CONTROL_FINANCIADOR. Both AuthorizationRequest and AuthorizationResponse are
        /// dereferenced directly, so both must be set. No practice list or token is passed, so PR1
        /// comes only from MedicalPracticeExternalCode.
        /// </summary>
        public XDocument ObtenerXDocumentCancelar(CancellationRequest cancellationRequest)
        {
            if (cancellationRequest == null)
                throw new ArgumentNullException(nameof(cancellationRequest));

            return this.generateXml(cancellationRequest.ID,
                "ZQA_Z04",
                cancellationRequest.AuthorizationRequest.HealthCoverageExternalCode,
                cancellationRequest.AuthorizationRequest.HealthCoverageDescription ?? "",
                cancellationRequest.AuthorizationRequest.AffiliateNumber,
                cancellationRequest.AuthorizationRequest.ProviderExternalCode,
                cancellationRequest.AuthorizationRequest.ProviderExternalCodeType,
                cancellationRequest.AuthorizationRequest.EffectorExternalCode,
                cancellationRequest.AuthorizationRequest.EffectorExternalCodeType,
                cancellationRequest.AuthorizationRequest.MedicalSpecialityExternalCode,
                cancellationRequest.AuthorizationRequest.MedicalPracticeExternalCode,
                cancellationRequest.AuthorizationRequest.Quantity,
                cancellationRequest.AuthorizationRequest.TestOProdu ?? "T",
                cancellationRequest.AuthorizationResponse.AuthorizationControlCode);
        }

        /// <summary>
        /// The request object is only null-checked. What goes over the wire is xDoc, so the caller
        /// decides which document is sent; normally it comes from ObtenerXDocumentAutorizar for the
        /// same request.
        /// </summary>
        public async Task<HLServerCoberturasResponse> Authorize(string serviceID, AuthorizationRequest authorizationRequest, XDocument xDoc)
        {
            if (authorizationRequest == null)
                throw new ArgumentNullException(nameof(authorizationRequest));


            // ConfigureAwait(false) lets the continuation run without the caller's synchronization
            // context; ParseResponse does not depend on it.
            var result = await this.SendRequest(xDoc, serviceID).ConfigureAwait(false);

            return ParseResponse(result);

        }

        /// <summary>
        /// Same pattern as Authorize: a null check on the request, then the given document is sent
        /// and parsed.
        /// </summary>
        public async Task<HLServerCoberturasResponse> CheckElegibility(string serviceID, ElegibilityRequest elegibilityRequest, XDocument xDoc)
        {
            if (elegibilityRequest == null)
                throw new ArgumentNullException(nameof(elegibilityRequest));


            var result = await this.SendRequest(xDoc, serviceID).ConfigureAwait(false);

            return ParseResponse(result);
        }

        /// <summary>
        /// Same send-and-parse path. The document is expected to carry the ZQA_Z04 use case and
        /// control code set by ObtenerXDocumentCancelar.
        /// </summary>
        public async Task<HLServerCoberturasResponse> CancelAuthorization(string serviceID, CancellationRequest cancellationRequest, XDocument xDoc)
        {
            if (cancellationRequest == null)
                throw new ArgumentNullException(nameof(cancellationRequest));

            var result = await this.SendRequest(xDoc, serviceID).ConfigureAwait(false);

            return ParseResponse(result);
        }


        /// <summary>
        /// A new HLServerIO is created per call, so no connection state is shared between requests.
        /// </summary>
        private async Task<XDocument> SendRequest(XDocument xDoc, string serviceID)
        {
            var ioObj = new HLServerIO(this._remoteAddress);

            try
            {
                return await ioObj.SendRequest(xDoc, serviceID).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Any failure from the IO layer is rethrown as ExternalException with the
                // localized resource text plus ": HLServer", and the original exception is kept as
                // the inner exception for diagnosis.
                throw new ExternalException(Zenmevo.ValdeRix.Resources.ErroresInternos.ErrorConectandoAlSistemaExterno + ": HLServer", ex);
            }
        }

        /// <summary>
        /// Private forwarder to GetXDocument. The only difference in its signature is that
        /// codPrestadorTipo has no default here.
        /// </summary>
        private XDocument generateXml(int idTransaccion, string casoUso, string codigoCobertura, string descCobertura, string nroAfiliado, string codPrestador, string codPrestadorTipo, string codEfector = null, string codEfectorTipo = null,  string codEspecialidad = null, string codPrestacion = null, decimal cantidad = 1, string testOProdu = "T", string idControlFinanciador = "", List<AuthorizationPracticesRequest> prestaciones = null, string token = null)
        {
            return GetXDocument(idTransaccion, casoUso, codigoCobertura, descCobertura, nroAfiliado, codPrestador, codPrestadorTipo, codEfector, codEfectorTipo, codEspecialidad, codPrestacion, cantidad, testOProdu, idControlFinanciador, prestaciones, token);
        }

        /// <summary>
        /// Produces a fresh document on every call, reading the local clock for each FECHAHORA
        /// element. Apart from the arguments, nearly every field is sent as an empty element, so
        /// the XML shape stays fixed whatever the use case.
        /// </summary>
        public XDocument GetXDocument(int idTransaccion, string casoUso, string codigoCobertura, string descCobertura, string nroAfiliado, string codPrestador, string codPrestadorTipo = null, string codEfector = null, string codEfectorTipo = null,  string codEspecialidad = null, string codPrestacion = null, decimal cantidad = 1, string testOProdu = "T", string idControlFinanciador = "", List<AuthorizationPracticesRequest> prestaciones = null, string token = null)
        {

            // PR1S is always present, even when it ends up with no children.
            var prestacionesXml = new XElement("PR1S");
            // The list takes priority: any non-null list, even an empty one, skips the
            // codPrestacion branch. An empty list therefore yields an empty PR1S.
            if (prestaciones != null)
            {
                // One PR1 per practice in list order. SET_ID comes from each practice's own SetID
                // and not from its position, and CANTIDAD_AUTORIZADAS starts at "0" for the server
                // to fill in.
                foreach (AuthorizationPracticesRequest practica in prestaciones)
                {
                    prestacionesXml.Add(new XElement[]
                    {
                        new XElement("PR1", new object[]
                        {
                                new XElement("ID", practica.ExternalID),
                                new XElement("CANTIDAD_A_AUTORIZAR", practica.Quantity.ToString()),
                                new XElement("FECHAHORA", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)), //Mandamos 2 veces este campo, bueno por un lado en el bloque INT bla bla bla y tambien en el bloque PR1?
                                new XElement("SET_ID", practica.SetID.ToString(CultureInfo.InvariantCulture)),
                                new XElement("DESCRIPCION_PRESTACION", ""),
                                new XElement("NOMENCLADOR", "1"), //Nomenclador Mó ó Nbu ó Mo Chaco
                                new XElement("ID_CONTROL_FINANCIADOR", ""),
                                new XElement("ID_PREAUTORIZACION", ""),
                                new XElement("CODIGO_ESTADO_AUTORIZACION", ""),
                                new XElement("VALOR_ARANCEL", ""),
                                new XElement("VALOR_ARANCEL_MONEDA", ""),
                                new XElement("TEXTO_ESTADO_AUTORIZACION", ""),
                                new XElement("CANTIDAD_AUTORIZADAS", "0")
                        })
                    });
                }
            }
            else if (!String.IsNullOrWhiteSpace(codPrestacion))
            {
                // Single-practice fallback, used only when there is no list and codPrestacion is
                // not blank. SET_ID is fixed at "1", and the quantity uses the invariant culture,
                // so 2.5 is written as "2.5" and never "2,5".
                prestacionesXml.Add(new XElement[]
                {
                    new XElement("PR1", new object[]
                    {
                            new XElement("ID", codPrestacion),
                            new XElement("CANTIDAD_A_AUTORIZAR", cantidad.ToString(CultureInfo.InvariantCulture)),
                            new XElement("FECHAHORA", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)), //Mandamos 2 veces este campo, bueno por un lado en el bloque INT bla bla bla y tambien en el bloque PR1?
                            new XElement("SET_ID", "1"),
                            new XElement("DESCRIPCION_PRESTACION", ""),
                            new XElement("NOMENCLADOR", "1"), //Nomenclador Mó ó Nbu ó Mo Chaco
                            new XElement("ID_CONTROL_FINANCIADOR", ""),
                            new XElement("ID_PREAUTORIZACION", ""),
                            new XElement("CODIGO_ESTADO_AUTORIZACION", ""),
                            new XElement("VALOR_ARANCEL", ""),
                            new XElement("VALOR_ARANCEL_MONEDA", ""),
                            new XElement("TEXTO_ESTADO_AUTORIZACION", ""),
                            new XElement("CANTIDAD_AUTORIZADAS", "0")
                    })
                });
            }
            // The root ECLAIM element holds the blocks in this order: MSH, AUT, ZAU, PRDS, PID,
            // PR1S, MSA, DG1S, OBXS, EVN, PV1, RF1, QPD, NTES. ParseResponse later reads ZAU, PID
            // and PR1S back by absolute paths. PROCESSING_ID falls back to "T" when testOProdu is
            // null. A null token or code gives an empty element, because LINQ to XML ignores null
            // content. The provider PRD defaults its type to "OM" and the effector PRD to "M" when
            // blank.
            XDocument xDoc = new XDocument
            (
                    new XElement("ECLAIM",
                    // Bloque MSH
                    new XElement("MSH",
                        new XElement("ID_TRANSACCION", idTransaccion.ToString(CultureInfo.InvariantCulture)),
                        new XElement("PROCESSING_ID", testOProdu ?? "T"),
                        new XElement("VERSION_ID", ""),
                        new XElement("ID_CONTROL_MENSAJE", ""),
                        new XElement("FECHAHORA", DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)),
                        new XElement("CASODEUSO", casoUso),
                        new XElement("APLICACION_EMISORA", ""),
                        new XElement("ID_SITIO_EMISOR", ""),
                        new XElement("ACCEPT_ACK_R", ""),
                        new XElement("APPLICATION_ACK_R", "")
                    ),
                    //Bloque AUT
                    new XElement("AUT",
                        new XElement("ID_AUTORIZACION", ""),
                        new XElement("FECHA_AUTORIZACION", ""),
                        new XElement("FECHA_VENC_AUTORIZACION", ""),
                        new XElement("PLAN_COBERTURA",
                                new XElement("ID_PLAN", ""),
                                new XElement("TEXTO_PLAN", "")
                        )
                    ),
                    // Bloque ZAU
                    new XElement("ZAU",
                        new XElement("ID_CONTROL_PRESTADOR", ""),
                        new XElement("ID_CONTROL_FINANCIADOR", idControlFinanciador ?? ""), // La respuesta de un sol inicial
                        new XElement("ID_PREAUTORIZACION", ""),
                        new XElement("CODIGO_ESTADO_AUTORIZACION", ""),
                        new XElement("TEXTO_ESTADO_AUTORIZACION", ""),
                        new XElement("VALOR_ARANCEL", ""),
                        new XElement("VALOR_ARANCEL_MONEDA", ""),
                        new XElement("TOKEN", token)
                    ),
                     //bloque PRD
                    new XElement("PRDS",
                        // Prestador
                        new XElement("PRD",
                                    new XElement("PRESTADOR_ID", codPrestador),  // el Codigo del prestador (ver si es obligatorio o no)
                                    new XElement("PRESTADOR_TIPO_ID", String.IsNullOrWhiteSpace(codPrestadorTipo) ? "OM" : codPrestadorTipo),  // Si es vacio o null, se asume por defecto que son obras Medicas (OM) para compatibilidad con clientes que no lo mandaban
                                    new XElement("MATRICULA_ORIGEN", ""),
                                    new XElement("MATRICULA_TIPO_PROFESIONAL", ""),
                                    new XElement("MATRICULA_PROVINCIA", ""),
                                    new XElement("ROL", "PS"),  // Rol del prestador para que el sistema externo sepa que el prestador que manda al sol es el prestador que prescribio
                                    new XElement("ROL_DESCRIPCION", ""),
                                    new XElement("ESPECIALIDAD", codEspecialidad),
                                    new XElement("ESPECIALIDAD_DESCRIPCION", ""),
                                    new XElement("PRESTADOR_APELLIDO", ""),
                                    new XElement("PRESTADOR_NOMBRE", ""),
                                    new XElement("PROVINCIA", "")
                        ),
                        // Efector
                        new XElement("PRD",
                                    new XElement("PRESTADOR_ID", codEfector),  // El codigo de ver a que efector se mandara al prestador ( ver si es obligatorio o no)
                                    new XElement("PRESTADOR_TIPO_ID", String.IsNullOrWhiteSpace(codEfectorTipo) ? "M" : codEfectorTipo),  // Cuando mandamos un 'CI' para P1 (por compatibilidad con versiones viejas), mandamos en este campo M de vuelta.. que viene a ser 'matricula') Hay BackOfficess que son sensibles a este campo... asique ojo!!.
                                    new XElement("MATRICULA_ORIGEN", "N"),
                                    new XElement("MATRICULA_TIPO_PROFESIONAL", "N"),
                                    new XElement("MATRICULA_PROVINCIA", ""),
                                    new XElement("ROL", "EF"),
                                    new XElement("ROL_DESCRIPCION", ""),
                                    new XElement("ESPECIALIDAD", codEspecialidad),  // La especialidad del medico que atiende ( ver si es obligatorio o no)
                                    new XElement("ESPECIALIDAD_DESCRIPCION", ""),
                                    new XElement("PRESTADOR_APELLIDO", ""),
                                    new XElement("PRESTADOR_NOMBRE", ""),
                                    new XElement("PROVINCIA", "")
                        )
                    ),

                    // Beneficiario
                    new XElement("PID",
                            new XElement("BENEFICIARIO_ID", nroAfiliado),
                            new XElement("APELLIDO", ""),
                            new XElement("NOMBRE", ""),
                            new XElement("ESTADO_DE_ELEGIBILIDAD", ""),
                            new XElement("CONDICION_IVA", ""),
                            new XElement("DESCRIPCION_IVA", ""),
                            new XElement("DATO_COBERTURA", new object[]
                            {
                                new XElement("CODIGO", codigoCobertura), new XElement("DESCRIPCION", descCobertura ?? "")
                            })
                    ),
                    prestacionesXml,
                    new XElement("MSA",
                            new XElement("ID_TRANSACCION", ""),
                            new XElement("CASODEUSO_RESPUESTA", "")
                    ),
                    new XElement("DG1S", ""),
                    new XElement("OBXS", ""),
                    new XElement("EVN",
                            new XElement("FECHAHORA_EVENTO", ""),
                            new XElement("MOTIVO_EVENTO", ""),
                            new XElement("LUGAR_EVENTO", ""),
                            new XElement("NUMERO_ORDEN_INTERNACION", "")
                    ),
                    new XElement("PV1",
                            new XElement("CLASE_PACIENTE", ""),
                            new XElement("ADMISION_TIPO", ""),
                            new XElement("LUGAR_ATENCION", ""),
                            new XElement("FECHAHORA_ADMISION", "")
                    ),
                    //PARA CONSULTA ELECTRONICA DE AUTORIZACIONES
                    new XElement("RF1", ""),
                    new XElement("QPD",
                            new XElement("QUERY_NAME_ID", ""),
                            new XElement("QUERY_NAME_TEXT", ""),
                            new XElement("RESPONSE_STATUS", ""),
                            new XElement("PRESTADOR_ID", ""),
                            new XElement("FECHA_DESDE", ""),
                            new XElement("FECHA_HASTA", ""),
                            new XElement("PRESTACION_ID", ""),
                            new XElement("CONTROL_FINANCIADOR", ""),
                            new XElement("CONTROL_FINANCIADOR_PRACTICA", ""),
                            new XElement("BENEFICIARIO_ID", "")
                    ),

                    //FIN
                       new XElement("NTES", "")
                  )

            );

            return xDoc;
        }

        // Metodo principalmente para revisar el codigo del estado de la autorizacion y para agregar el codigo HlServerCoberturas
        private static HLServerCoberturasResponse ParseResponse(XDocument xml)
        {
            // Sin esto no se puede buscar los elementos por el path xPath
            xml.Descendants().Attributes().Where(x => x.IsNamespaceDeclaration).Remove();
            // Runs after the namespace declarations are removed. Every element is renamed to its
            // local name, so the unprefixed paths below also match replies that use a default or
            // prefixed namespace. The input document is changed in place.
            foreach (var element in xml.Descendants())
            {
                element.Name = element.Name.LocalName;
            }



            // A missing ZAU element or status code gives null rather than an exception, because of
            // the null-conditional access.
            var CodigoEA = xml.XPathSelectElement("/ECLAIM/ZAU/CODIGO_ESTADO_AUTORIZACION")?.Value;
            // Authorized only when the status code is non-blank and starts with "B": "B000" gives
            // true, "C001" gives false, and null, empty or whitespace give false. The blank check
            // comes first so that Substring is never called on an empty string.
            var isAuthorized = !String.IsNullOrWhiteSpace(CodigoEA) && (CodigoEA.Substring(0, 1) == "B");
            // Free text from the server, left null when the element is absent; it is passed
            // through unchanged.
            var mensaje = xml.XPathSelectElement("/ECLAIM/ZAU/TEXTO_ESTADO_AUTORIZACION")?.Value;  // Mensaje = ver contexto

            // Read from the beneficiary block of the reply; null when absent.
            var condIva = xml.XPathSelectElement("/ECLAIM/PID/CONDICION_IVA")?.Value;

            // The financier's control ID for this transaction. The cancellation document carries a
            // control code in this same element.
            var idControlFinanciador = xml.XPathSelectElement("/ECLAIM/ZAU/ID_CONTROL_FINANCIADOR")?.Value;

            // Only the first PR1 under PR1S is read. A missing element or text that is not an
            // integer leaves the count at 0, because TryParse sets its out value to zero on
            // failure: "3" gives 3, while "3.0" or nothing gives 0.
            Int32.TryParse(xml.XPathSelectElement("/ECLAIM/PR1S/PR1/CANTIDAD_AUTORIZADAS")?.Value, out int CantidadAutorizadas);

            // EstadoElegibilidad holds the "B" check result for every use case, not only
            // eligibility. A blank status code is normalized to "", while Mensaje,
            // IdControlFinanciador and CondIva may stay null. XMLResponse is the
            // namespace-stripped document and not the raw reply.
            return new HLServerCoberturasResponse()
            {
                EstadoElegibilidad = isAuthorized,
                CodEstadoAutorizacion = String.IsNullOrWhiteSpace(CodigoEA) ? "" : CodigoEA,
                Mensaje = mensaje,
                IdControlFinanciador = idControlFinanciador,
                CondIva = condIva,
                CantidadAutorizada = CantidadAutorizadas,
                XMLResponse = xml
            };
        }
    }
}
