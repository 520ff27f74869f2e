using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using Dapper;
using log4net;
using Zenmevo.ValdeRix.ExternalIO.EligibilityService;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Eligibility;
using static System.Net.Mime.MediaTypeNames;

namespace Zenmevo.ValdeRix.ExternalIO.IO
{
    public class PacienteElegibilidadSGHIO
    {
        /// <summary>
        /// Eligibility-only query: no specialty or service is sent, so no PR1 segment is built and
        /// the request carries one unit by default.
        /// </summary>
        public static WSResponse Elegibilidad(int IdCobertura, string NroAfiliado, string cuitSede, Empresa empresa)
        {
            return PacienteElegibilidadSGHIO.Do("ZQI_Z01", IdCobertura, NroAfiliado, cuitSede, empresa: empresa);
        }

        /// <summary>
        /// IsAuthorizationCheck picks use case ZQA_Z12 instead of ZQA_Z02; the rest of the request
        /// is the same either way.
        /// </summary>
        public static WSResponse Autorizacion(int IdCobertura, string NroAfiliado, string cuitSede, string idEspecialidad, string idPrestacion, int cantidad, Empresa empresa, bool IsAuthorizationCheck = false, string codigoProvincia = null)
        {
            //2023-11-10 se agrega IsAuthorizationCheck bool.. para casos de autorizaciones fuera de redes.
            return PacienteElegibilidadSGHIO.Do(IsAuthorizationCheck ? "ZQA_Z12" : "ZQA_Z02", IdCobertura, NroAfiliado, cuitSede, idEspecialidad, idPrestacion, cantidad, empresa: empresa, codigoProvincia: codigoProvincia);
        }
        
        /// <summary>
        /// IdCobertura must be a key of coberturasToOperador; any other value throws
        /// KeyNotFoundException while the request is being built, before the try block, so it is
        /// neither logged nor wrapped.
        /// </summary>
        protected static WSResponse Do(string casoUso, int IdCobertura, string NroAfiliado, string cuitSede, string idEspecialidad = "", string idPrestacion = "", int cantidad = 1, Empresa empresa = null, string codigoProvincia = null)
        {

            // Each coverage maps to the operator code and description sent in PID, and to the
            // ServiceID that picks the remote service. Two coverages share one ServiceID and
            // differ only in Cod and Desc.
            var coberturasToOperador = new Dictionary<int, object>() {
                {2072176, new {Cod = 3510, Desc = "FENROLOR", ServiceID = "d85241f8-28b6-4257-8a68-79336ce246ab"}},
                {2072928, new {Cod = 6500, Desc = "FENROLOR EX-CS", ServiceID = "d85241f8-28b6-4257-8a68-79336ce246ab"}},
                {2073009, new {Cod = 1004, Desc = "OSDE", ServiceID = "a25d7e89-727c-4c0b-89e2-00c9c848a226"}}
            };

            var OperatorID = new Dictionary<string, string>() {
                { "1E2082FA-8EB5-4984-9EB1-6FA318F59667","CDS" }, //CDS
                { "57879DFE-591D-4D52-8E9C-7D82202FB8FF","BZT" }, //BZT
                { "D47280E2-4C1F-463E-ADC9-87F350910BBF","CSI" }//CSI
            };
            // A null empresa, a null EntityID or an unknown EntityID all fall back to "BZT". The
            // keys are compared case-sensitively, so an EntityID in lower case also falls back.
            var OperadorClinica = OperatorID.ContainsKey(empresa?.EntityID ?? "") ? OperatorID[empresa.EntityID] : "BZT";

            ECLAIM eclaim = new ECLAIM()
            {
                MSH = new ECLAIMMSH()
                {
                    ID_TRANSACCION = BigInteger.Abs(new BigInteger(Guid.NewGuid().ToByteArray())).ToString().Substring(0, 10),
                    PROCESSING_ID = "P",
                    CASODEUSO = casoUso,
                    FECHAHORA = DateTime.Now.ToString("yyyyMMddHHmmss"),
                },
                AUT = new ECLAIMAUT
                {
                    PLAN_COBERTURA = new ECLAIMAUTPLAN_COBERTURA()
                    {
                        ID_PLAN = "",
                        TEXTO_PLAN = "",
                    }
                },
                ZAU = new ECLAIMZAU(),
                PRDS = new ECLAIMPRD[] {
                    new ECLAIMPRD()
                    {
                        // The first PRD is the clinic operator (role PS); the second is the site
                        // identified by its CUIT (role EF).
                        PRESTADOR_ID=OperadorClinica,
                        PRESTADOR_TIPO_ID="OM",
                        ROL="PS",
                        ESPECIALIDAD=idEspecialidad,
                    },
                    new ECLAIMPRD()
                    {
                        PRESTADOR_ID=cuitSede,
                        PRESTADOR_TIPO_ID="CU",
                        MATRICULA_ORIGEN="CU",
                        MATRICULA_TIPO_PROFESIONAL="N",
                        ROL="EF",
                        ROL_DESCRIPCION="Prestador Efector",
                        ESPECIALIDAD=idEspecialidad,
                        PROVINCIA = codigoProvincia,
                    },
                },
                PID = new ECLAIMPID()
                {
                    BENEFICIARIO_ID=NroAfiliado,
                    DATO_COBERTURA = new ECLAIMPIDDATO_COBERTURA()
                    {
                        CODIGO= coberturasToOperador[IdCobertura].GetType().GetProperty("Cod").GetValue(coberturasToOperador[IdCobertura]).ToString(),
                        DESCRIPCION= coberturasToOperador[IdCobertura].GetType().GetProperty("Desc").GetValue(coberturasToOperador[IdCobertura]) as string
                    }
                },
                MSA=new ECLAIMMSA(),
                DG1S="",
                OBXS="",
                EVN=new ECLAIMEVN(),
                PV1 = new ECLAIMPV1(),
                RF1="",
                QPD = new ECLAIMQPD(),
                NTES="",
            };

            // Without a service id no PR1S is added, so the eligibility call sends no quantity to
            // authorize.
            if (!String.IsNullOrWhiteSpace(idPrestacion))
            {

                /// <summary>
                /// //Informe 2023-08-09 y 2023-08-16
                /// <!-- Obligatoriedad de envío de CANTIDAD_A_AUTORIZAR -->
                //**Se observó que los servicios consultados se responden tanto cuando el dato de CANTIDAD_A_AUTORIZAR se carga como cuando no.
                //  Sin embargo, es importante tener en cuenta que si no se completa el dato de CANTIDAD_A_AUTORIZAR el servicio devuelve CANTIDAD_AUTORIZADA1, 
                //que aplica para todas las Prestaciones independientemente de las cantidades informadas para los otros códigos de EX_CS.
                // Por eso mismo, como a la consulta se puede asociar prestaciones que superen el valor del campo CANTIDAD_DE_SESIONES de la operatoria de EX_CS 
                // (por ejemplo la consulta de urgencia OM-821152), la respuesta devuelta en estos casos puede dar resultado de Anulada unicamente 
                // para dicha Prestación y Especialidades sin afectar a los demás de la consulta (Ej. consulta de urgencia OM-821149)
                //Consulta: Este comportamiento es el esperado considerando lo dado en contexto (2023-04-12)
                //La cantidad_a_autorizar es obligatoria de envio a partir que existe Examen Complementario, esto puede ser asumido por los prestadores, pero las consultas PUEDEN no enviar la cantidad_a_autorizar por que restringiria la captura de imagenes asociadas a dicha autorizacion.
                ///>
                /// </summary>
                eclaim.PR1S = new PR1[] {
                    new PR1()
                {
                    // The quantity is always sent, even though the service accepts it missing; per
                    // the note above, leaving it out makes the answer apply one authorized unit to
                    // every service.
                    ID=idPrestacion,
                    CANTIDAD_A_AUTORIZAR=cantidad,
                    FECHAHORA=DateTime.Now.ToString("yyyyMMddHHmmss"),
                    SET_ID="1",
                    DESCRIPCION_PRESTACION="CONSULTAS",
                    NOMENCLADOR="1",
                    ID_CONTROL_FINANCIADOR = "",
                    ID_PREAUTORIZACION = "",
                    CODIGO_ESTADO_AUTORIZACION = "",
                    VALOR_ARANCEL = "",
                    VALOR_ARANCEL_MONEDA = "",
                    TEXTO_ESTADO_AUTORIZACION= "",
                    CANTIDAD_AUTORIZADAS = 0,
                }
                };
            }

            XmlSerializer serializer = new XmlSerializer(typeof(ECLAIM));
            XmlSerializerNamespaces nameSpace = new XmlSerializerNamespaces();
            // An empty prefix makes the HL7 namespace the default one, so elements are written
            // without prefixes.
            nameSpace.Add("", "urn:hl7-org:v2xml");
            StringWriter stringWriter = new StringWriter();

            XmlWriter writer = XmlWriter.Create(stringWriter, new XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true,
            }); ;
            serializer.Serialize(writer, eclaim, nameSpace);

            string XMLRequest = stringWriter.ToString();
            try
            {
                // The endpoint comes from the EligibilityServiceURL app setting; an https address
                // gets transport security.
                var address = new System.ServiceModel.EndpointAddress(System.Configuration.ConfigurationManager.AppSettings["EligibilityServiceURL"]);
                using (var client = new EligibilityService.WebServiceTransportSoapClient(new System.ServiceModel.BasicHttpBinding(address.Uri.Scheme == "https" ? System.ServiceModel.BasicHttpSecurityMode.Transport : System.ServiceModel.BasicHttpSecurityMode.None), address))
                {

                    client.Open();
                    // The default namespace is removed from the response text so that the XPath
                    // queries below match without a namespace manager.
                    var response_XML = client.ProcessMessageByService(XMLRequest, coberturasToOperador[IdCobertura].GetType().GetProperty("ServiceID").GetValue(coberturasToOperador[IdCobertura]) as string)
                        .Replace(" xmlns=\"urn:hl7-org:v2xml\"",
                        "");
                    var xmlDoc = new XmlDocument();
                    xmlDoc.LoadXml(response_XML);

                    // CODIGO_ESTADO_AUTORIZACION, CONDICION_IVA and ID_CONTROL_FINANCIADOR are
                    // required: if a node is missing, InnerText throws, and the catch reports it
                    // as an ExternalException.
                    var CodEstadoAutorizacion = xmlDoc.SelectSingleNode("/ECLAIM/ZAU/CODIGO_ESTADO_AUTORIZACION")
                        .InnerText; //0 = autorizado 1 = No autorizado 2 = Negado 4 = imposibilidad de autorizar
                    var Mensaje = xmlDoc.SelectSingleNode("/ECLAIM/ZAU/TEXTO_ESTADO_AUTORIZACION")?.InnerText;
                    var CondIva = xmlDoc.SelectSingleNode("/ECLAIM/PID/CONDICION_IVA").InnerText;

                    var idControlFinanciador = xmlDoc.SelectSingleNode("/ECLAIM/ZAU/ID_CONTROL_FINANCIADOR")
                        .InnerText;
                    // A missing or non-numeric CANTIDAD_AUTORIZADAS leaves the quantity at 0
                    // instead of failing.
                    int.TryParse(xmlDoc.SelectSingleNode("/ECLAIM/PR1S/PR1/CANTIDAD_AUTORIZADAS")?.InnerText, out int cantidadAutorizada);

                    var Elegibilidad = new WSResponse()
                    {
                        CodEstadoAutorizacion = CodEstadoAutorizacion,
                        Mensaje = Mensaje,
                        IdControlFinanciador = idControlFinanciador,
                        CondIva = CondIva,
                        CantidadAutorizada = cantidadAutorizada
                    };
                    if(!Elegibilidad.IsAuth)
                    {
                        // Rejected answers are logged with both the request and the response so
                        // that the insurer's reason can be traced.
                        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("NO AUTORIZADO\n" + XMLRequest + "\n" + response_XML);
                    }
                    return Elegibilidad;

                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error($"External Error: \r\n --------------------------------------------- \r\n" + XMLRequest + "\r\n", ex);
                // Only the message goes on; the original exception and its stack trace are kept
                // only in the log written above.
                throw new ExternalException(ex.Message);
            }

        }
    }
}
