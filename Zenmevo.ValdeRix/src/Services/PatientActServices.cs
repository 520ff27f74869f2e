/*
 * Converts a Paciente's personal data to and from an XML document, using XPath strings that
 * AppConfig supplies for each field. GetActDatosPersonales wraps the document built by
 * DatosPersonalesGetXDocument in a new history Act. ParseXMLDatosPersonales reads paciente.XMLData
 * back into the same properties and then runs the three questionnaire parsers. The builder and the
 * parsers use the same static path objects, so a field is written and read at the same location.
 * Small lookup tables turn stored codes into labels, which the builder writes as "valueText"
 * attributes next to the codes.
 */
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.ValdeRix.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Models.Models;

namespace Zenmevo.ValdeRix.Services
{
    /// <summary>
    /// Every member shown is static, so callers can use it without an instance; the constructor
    /// only passes the DBContext on to the base class.
    /// </summary>
    public class PatientActServices : ServiceWithDbContext
    {
        public PatientActServices(DBContext dBContext) : base(dBContext)
        {
        }

        #region Datos Personales Act Data
        /// <summary>
        /// Static initializers run once, when the type initializes, so these four path objects are
        /// read from AppConfig.Instance a single time and later changes to the configuration are
        /// not seen. _paths holds the XPath for each personal-data field.
        /// </summary>
        private protected static DatosPersonalesXmlPaths _paths = AppConfig.Instance.DatosPersonalesXmlPaths;
        /// <summary>
        /// The fall-risk, administrative and responsible-party path sets are each checked for null
        /// before use by both the builder and their parser, so a missing configuration section
        /// skips that block instead of failing.
        /// </summary>
        private protected static RiesgoCaidaXMLPaths _pathsRiesgoCaida = AppConfig.Instance.RiesgoCaidaXMLPaths;
        private protected static InfoAdministrativaXMLPaths _pathsInfoAdministrativa = AppConfig.Instance.InfoAdministrativaXMLPaths;
        private protected static ResponsablePacienteXMLPaths _pathsResponsablePaciente = AppConfig.Instance.ResponsablePacienteXMLPaths;
        /// <summary>
        /// Builds an Act of the configured personal-data type in History mood, stamped with the
        /// current local time, whose XMLData is the document from DatosPersonalesGetXDocument. A
        /// null paciente therefore ends in ArgumentNullException from the builder.
        /// </summary>
        public static Act GetActDatosPersonales(Paciente paciente)
        {
            var act = Act.NewAct(AppConfig.Instance.ActTypeIdDatosPersonales, Act.ActMoodType.History);
            act.ActDateFrom = DateTime.Now;
            act.XMLData = DatosPersonalesGetXDocument(paciente);
            act.XSDPath = "Pacientes.xsd";
            return act;
        }

        /// <summary>
        /// Maps the stored holder code to EsTitular in both directions: "2" parses to false, and
        /// EsTitular true is written as "1". Any other string parses to null.
        /// </summary>
        private static readonly Dictionary<string, bool> Titularidades = new Dictionary<string, bool>
        {
            { "1", true },
            { "2", false }
        };
        /// <summary>
        /// Maps a ComoConocio code to the label written as its valueText. A code with no entry,
        /// such as "7", gets a null label, and the code itself is still written.
        /// </summary>
        private static readonly Dictionary<string, string> MediosConocio = new Dictionary<string, string>
        {
            { "1", "E-mail - Marketing" },
            { "2", "Indicação de Amigos / Conhecidos" },
            { "3", "Pesquisa de Buscadores" },
            { "4", "Redes Sociais" },
            { "5", "Site" },
            { "6", "TV" },
            { "8", "Rede Credenciada" },
            { "9", "App Fenrolor" },
            { "10", "Lead Invisalign" },
            { "11", "Campanha promocional" },
            { "12", "Voucher promocional" },
            { "13", "WhatsApp" }
        };
        /// <summary>
        /// Maps an EstCiv code to the label written as its valueText. Code "0" maps to the text
        /// "0", and unknown codes get a null label.
        /// </summary>
        private static readonly Dictionary<string, string> EstadosCiviles = new Dictionary<string, string>
        {
            { "0", "0" },
            { "1", "União Estável" },
            { "2", "Casado(a)" },
            { "3", "Divorciado(a)" },
            { "4", "Separado(a)" },
            { "5", "Solteiro(a)" },
            { "6", "Viúvo(a)" },
            { "7", "Não especificado" }
        };
        /// <summary>
        /// Maps an Escolaridad code to the label written as its valueText. Codes outside "1" to "7"
        /// get a null label.
        /// </summary>
        private static readonly Dictionary<string, string> Escolaridades = new Dictionary<string, string>
        {
            { "1", "Nunca estudei" },
            { "2", "Ensino Fundamental ou médio incompleto" },
            { "3", "Ensino Fundamental ou médio completo" },
            { "4", "Superior incompleto" },
            { "5", "Superior completo" },
            { "6", "Curso universitário completo" },
            { "7", "Pós graduação completa (especialização, mestrado ou doutorado)" }
        };

        /// <summary>
        /// Gives the label for EsTitular. The builder writes this label as valueText beside the
        /// "1"/"2" code taken from Titularidades.
        /// </summary>
        private static readonly Dictionary<bool, string> TitularidadesOdonto = new Dictionary<bool, string>
        {
            { true, "Titular" },
            { false, "Dependente" }
        };
        /// <summary>
        /// Fills the patient's properties from XMLData and does nothing when paciente or XMLData is
        /// null. Most fields are assigned directly, so a missing element sets them to null. Fields
        /// that need parsing, such as OSERID/PlanERID-dependent coverage, CondicionIVA, addresses
        /// and SMSDataAutorizacion, change only when parsing succeeds and otherwise keep their
        /// earlier value. It ends by calling the questionnaire parsers, so one call fills
        /// everything.
        /// </summary>
        public static void ParseXMLDatosPersonales(Paciente paciente)
        {
            if (paciente == null || paciente?.XMLData == null) return;
            // Documento
            string clasDoc = LeeValorXML(paciente.XMLData, _paths.TipoDoc)?.Trim();
            // The document number and clinical-record number are trimmed; CPF and RG just below
            // are stored exactly as read.
            string doc = LeeValorXML(paciente.XMLData, _paths.NroDoc)?.Trim();
            string hc = LeeValorXML(paciente.XMLData, _paths.NroHC)?.Trim();
            paciente.CPF = LeeValorXML(paciente.XMLData, _paths.CPF);
            // CPFNo is null when the element is absent, true only for "true" in any letter case,
            // and false for any other text.
            paciente.CPFNo = LeeValorXML(paciente.XMLData, _paths.CPFNo)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.RG = LeeValorXML(paciente.XMLData, _paths.RG);

            // With both a type and a number, Documentos becomes that single identifier. Otherwise,
            // with a number and a non-empty CPF, the type is "CPF" and the value still comes from
            // NroDoc; for example NroDoc "123" and CPF "456" give {CPF, "123"}. In every other
            // case Documentos is left as it was.
            if (clasDoc != null && doc != null)
            {
                paciente.Documentos = new List<GenericIdentifier>
                {
                    new GenericIdentifier
                    {
                        Type = clasDoc,
                        Value = doc
                    }
                };
            }
            else if (doc != null && !string.IsNullOrEmpty(paciente.CPF))
            {
                paciente.Documentos = new List<GenericIdentifier>
                {
                    new GenericIdentifier
                    {
                        Type = "CPF",
                        Value = doc
                    }
                };
            }

            //Prepaga y Afiliado
            var afiliado = LeeValorXML(paciente.XMLData, _paths.Afiliado)?.Trim();
            var titularidad = LeeValorXML(paciente.XMLData, _paths.Titularidad);
            var osEntRoleID = LeeValorXML(paciente.XMLData, _paths.Cobertura);
            // A missing, empty or non-integer value gives null, and that null then stops the
            // coverage block below from running.
            paciente.OSERID = (!string.IsNullOrEmpty(osEntRoleID) && int.TryParse(osEntRoleID, out int auxOSERID)) ? auxOSERID : null;
            var planEntRoleID = LeeValorXML(paciente.XMLData, _paths.Planes);
            paciente.PlanERID = (!string.IsNullOrEmpty(planEntRoleID) && int.TryParse(planEntRoleID, out int auxPlanERID)) ? auxPlanERID : null;
            // The coverage list is rebuilt only when both the insurer id and the plan id parse, so
            // otherwise any earlier Coberturas is kept. The descriptions come from OSDescrip and
            // PlanDescrip already on the patient, not from the valueText attributes the builder
            // stores.
            if (paciente.OSERID != null && paciente.PlanERID != null)
            {
                var esGravado = LeeValorXML(paciente.XMLData, _paths.EsGravado);
                EsGravado? esGravadoEnum = null;
                // A cast to an enum does not check that the number names a member, so any integer
                // that parses is stored as it is.
                if (!string.IsNullOrWhiteSpace(esGravado) && int.TryParse(esGravado, out int esGrav))
                {
                    esGravadoEnum = (EsGravado)esGrav;
                }

                // A single-entry list replaces any existing coverages, which matches the builder
                // writing only the first coverage.
                paciente.Coberturas = new List<CoberturaPaciente>()
                {
                    new CoberturaPaciente()
                    {
                        FinanciadorID = paciente.OSERID,
                        Financiador = new Cobertura
                        {
                            EntRoleID = paciente.OSERID.Value,
                            Description = paciente.OSDescrip
                        },
                        PlanID = paciente.PlanERID,
                        Plan = new Plan
                        {
                        EntRoleID = paciente.PlanERID.Value,
                        Description = paciente.PlanDescrip
                        },
                        NroAfiliado = afiliado,
                        EsTitular = TitularidadStringToBool(titularidad),
                        EsGravado = esGravadoEnum
                    }
                };
            }

            //Contactosss
            paciente.TelefonoParticular = LeeValorXML(paciente.XMLData, _paths.TelefonoPart);
            paciente.TelefonoCelular = LeeValorXML(paciente.XMLData, _paths.TelefonoCelular);
            paciente.TelefonoLaboral = LeeValorXML(paciente.XMLData, _paths.TelefonoLaboral);
            // Uses the trimmed record number read near the start of the method.
            paciente.NroHC = hc;

            var addrPart = LeeValorXML(paciente.XMLData, _paths.Domicilio);
            // The postal parts are read only when the street line is non-blank; otherwise
            // DomicilioParticular keeps its earlier value.
            if (!string.IsNullOrWhiteSpace(addrPart))
            {
                paciente.DomicilioParticular = new Domicilio
                {
                    Direccion = addrPart,
                    CodPos = LeeValorXML(paciente.XMLData, _paths.CodPos),
                    Localidad = LeeValorXML(paciente.XMLData, _paths.Localidad),
                    Provincia = LeeValorXML(paciente.XMLData, _paths.Provincia),
                    Pais = LeeValorXML(paciente.XMLData, _paths.Pais)
                };
            }

            var addrLaboral = LeeValorXML(paciente.XMLData, _paths.DomicilioLaboral);
            // Same rule for the work address: without a non-blank street line the postal fields
            // are not read and DomicilioLaboral is left untouched.
            if (!string.IsNullOrWhiteSpace(addrLaboral))
            {
                paciente.DomicilioLaboral = new Domicilio
                {
                    Direccion = addrLaboral,
                    CodPos = LeeValorXML(paciente.XMLData, _paths.CodPosLaboral),
                    Localidad = LeeValorXML(paciente.XMLData, _paths.LocalidadLaboral),
                    Provincia = LeeValorXML(paciente.XMLData, _paths.ProvinciaLaboral),
                    Pais = LeeValorXML(paciente.XMLData, _paths.PaisLaboral)
                };
            }

            paciente.Email = LeeValorXML(paciente.XMLData, _paths.Mail);

            //Impositivos
            var auxParsearImpositivos = LeeValorXML(paciente.XMLData, _paths.CondicionIVA);
            // CondicionIVA changes only for integer text, and like EsGravado the cast accepts
            // numbers that name no member.
            if (!string.IsNullOrWhiteSpace(auxParsearImpositivos) && int.TryParse(auxParsearImpositivos, out int condicionIVA))
            {
                paciente.CondicionIVA = (CondicionesIVA?)condicionIVA;
            }

            paciente.CUIT = LeeValorXML(paciente.XMLData, _paths.CUIT);

            //Datos Personales
            paciente.DocNroTramite = LeeValorXML(paciente.XMLData, _paths.DocNroTramite);
            paciente.NombreSocial = LeeValorXML(paciente.XMLData, _paths.NombreSocial);
            paciente.Nacionalidad = LeeValorXML(paciente.XMLData, _paths.Nacionalidad);
            paciente.Pasaporte = LeeValorXML(paciente.XMLData, _paths.Pasaporte);

            //Comunicaciones
            paciente.Operadora = LeeValorXML(paciente.XMLData, _paths.Operadora);
            paciente.Plano = LeeValorXML(paciente.XMLData, _paths.Plano);
            paciente.OperadoraMatriculaDigito = LeeValorXML(paciente.XMLData, _paths.OperadoraMatriculaDigito);

            // An existing CEPASCX instance is reused and refilled. One is created only when
            // absent, so after this method the residential DOMCEP is never null.
            if (paciente.DomicilioResidencialDOMCEP == null)
            {
                paciente.DomicilioResidencialDOMCEP = new CEPASCX();
            }

            paciente.DomicilioResidencialDOMCEP.LlenarDesdeString(LeeValorXML(paciente.XMLData, _paths.DomicilioResidencialDOMCEP));

            paciente.TelefonoParticularDDD_BR = LeeValorXML(paciente.XMLData, _paths.TelefonoParticularDDD_BR);
            paciente.TelefonoParticularNum_BR = LeeValorXML(paciente.XMLData, _paths.TelefonoParticularNum_BR);
            paciente.TelefonoCelularDDD_BR = LeeValorXML(paciente.XMLData, _paths.TelefonoCelularDDD_BR);
            paciente.TelefonoCelularNum_BR = LeeValorXML(paciente.XMLData, _paths.TelefonoCelularNum_BR);
            paciente.TelefonoLaboralDDD_BR = LeeValorXML(paciente.XMLData, _paths.TelefonoLaboralDDD_BR);
            paciente.TelefonoLaboralNum_BR = LeeValorXML(paciente.XMLData, _paths.TelefonoLaboralNum_BR);
            paciente.ContactoNombre = LeeValorXML(paciente.XMLData, _paths.ContactoNombre);
            paciente.HorarioContactoTelefono = LeeValorXML(paciente.XMLData, _paths.HorarioContactoTelefono);

            // DateTime.TryParse uses the current culture and returns false for null, so an absent
            // or unreadable date keeps the earlier value. The builder's "yyyy-MM-dd" form reads
            // back here.
            if (DateTime.TryParse(LeeValorXML(paciente.XMLData, _paths.SMSDataAutorizacion), out DateTime SMSDataAutorizacion))
            {
                paciente.SMSDataAutorizacion = SMSDataAutorizacion;
            }

            // The same rule as CPFNo: absent gives null, "true" in any letter case gives true, and
            // any other text gives false.
            paciente.SMSCancela = LeeValorXML(paciente.XMLData, _paths.SMSCancela)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.SMSHorarioDesde = LeeValorXML(paciente.XMLData, _paths.SMSHorarioDesde);
            paciente.SMSHorarioHasta = LeeValorXML(paciente.XMLData, _paths.SMSHorarioHasta);
            paciente.MailBR = LeeValorXML(paciente.XMLData, _paths.MailBR);
            paciente.MailBRNo = LeeValorXML(paciente.XMLData, _paths.MailBRNo)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.AcessoInternet = LeeValorXML(paciente.XMLData, _paths.AcessoInternet)?.Equals("true", StringComparison.OrdinalIgnoreCase);

            //Datos de Resp.Finance
            paciente.ComoConocio = LeeValorXML(paciente.XMLData, _paths.ComoConocio);
            paciente.ConjugeNombre = LeeValorXML(paciente.XMLData, _paths.ConjugeNombre);
            paciente.ConjugeCPF = LeeValorXML(paciente.XMLData, _paths.ConjugeCPF);
            paciente.EmpresaNombre = LeeValorXML(paciente.XMLData, _paths.EmpresaNombre);

            // The work-address DOMCEP follows the same reuse-or-create rule as the residential one
            // and is filled from the company DOMCEP path.
            if (paciente.DomicilioLaboralDOMCEP == null)
            {
                paciente.DomicilioLaboralDOMCEP = new CEPASCX();
            }

            paciente.DomicilioLaboralDOMCEP.LlenarDesdeString(LeeValorXML(paciente.XMLData, _paths.EmpresaDOMCEP));
            paciente.EstCiv = LeeValorXML(paciente.XMLData, _paths.EstCivil);
            paciente.Profesion = LeeValorXML(paciente.XMLData, _paths.Profesion);
            paciente.Escolaridad = LeeValorXML(paciente.XMLData, _paths.Escolaridad);


            //Parseo de XML Cuestionàrios
            ParseXMLRiesgoCaida(paciente);

            ParseXMLInfoAdministrativa(paciente);

            ParseXMLResponsablePaciente(paciente);

        }

        /// <summary>
        /// Builds a new XDocument from the patient and throws ArgumentNullException for null. Only
        /// the first entry of Documentos and of Coberturas is written. Coded fields also get a
        /// "valueText" label attribute, written only when SetXElement returns an element.
        /// </summary>
        public static XDocument DatosPersonalesGetXDocument(Paciente paciente)
        {
            if (paciente == null)
            {
                throw new ArgumentNullException(nameof(paciente));
            }

            XDocument xml = new XDocument();
            // Documentación Identidad
            xml.SetXElement(_paths.TipoDoc, paciente.Documentos?.FirstOrDefault()?.Type);
            xml.SetXElement(_paths.NroDoc, paciente.Documentos?.FirstOrDefault()?.Value);

            // Prepaga y Afiliado
            xml.SetXElement(_paths.Afiliado, paciente.Coberturas?.FirstOrDefault()?.NroAfiliado);
            // Writes the holder code and its label; for example EsTitular false writes "2" with
            // label "Dependente", and null passes null for both.
            xml.SetXElement(_paths.Titularidad, TitularidadBoolToString(paciente.Coberturas?.FirstOrDefault()?.EsTitular))?.SetAttributeValue("valueText", TitularidadesOdontoToString(paciente.Coberturas?.FirstOrDefault()?.EsTitular));
            // Ids are formatted with the invariant culture so that int.TryParse in the parser
            // reads them back. The insurer label falls back to "" while the plan label is passed
            // as it is.
            xml.SetXElement(_paths.Cobertura, paciente.Coberturas?.FirstOrDefault()?.Financiador?.EntRoleID.ToString(CultureInfo.InvariantCulture))?.SetAttributeValue("valueText", paciente.Coberturas?.FirstOrDefault()?.Financiador?.Description ?? "");
            xml.SetXElement(_paths.Planes, paciente.Coberturas?.FirstOrDefault()?.Plan?.EntRoleID.ToString(CultureInfo.InvariantCulture))?.SetAttributeValue("valueText", paciente.Coberturas?.FirstOrDefault()?.Plan?.Description);
            xml.SetXElement(_paths.OperadoraMatriculaDigito, paciente.OperadoraMatriculaDigito);

            // Contactos
            xml.SetXElement(_paths.TelefonoPart, paciente.TelefonoParticular);
            xml.SetXElement(_paths.TelefonoCelular, paciente.TelefonoCelular);
            xml.SetXElement(_paths.TelefonoLaboral, paciente.TelefonoLaboral);
            // Address elements are written only when the address object exists, matching the
            // parser, which creates one only for a non-blank street line.
            if (paciente.DomicilioParticular != null)
            {
                xml.SetXElement(_paths.Domicilio, paciente.DomicilioParticular.Direccion);
                xml.SetXElement(_paths.CodPos, paciente.DomicilioParticular.CodPos);
                xml.SetXElement(_paths.Localidad, paciente.DomicilioParticular.Localidad);
                xml.SetXElement(_paths.Provincia, paciente.DomicilioParticular.Provincia);
                xml.SetXElement(_paths.Pais, paciente.DomicilioParticular.Pais);
            }

            if (paciente.DomicilioLaboral != null)
            {
                xml.SetXElement(_paths.DomicilioLaboral, paciente.DomicilioLaboral.Direccion);
                xml.SetXElement(_paths.CodPosLaboral, paciente.DomicilioLaboral.CodPos);
                xml.SetXElement(_paths.LocalidadLaboral, paciente.DomicilioLaboral.Localidad);
                xml.SetXElement(_paths.ProvinciaLaboral, paciente.DomicilioLaboral.Provincia);
                xml.SetXElement(_paths.PaisLaboral, paciente.DomicilioLaboral.Pais);
            }

            xml.SetXElement(_paths.Mail, paciente.Email);
            xml.SetXElement(_paths.NroHC, paciente.NroHC);

            // Impositivos
            xml.SetXElement(_paths.CondicionIVA, paciente.CondicionIVA != null ? ((int)paciente.CondicionIVA).ToString(CultureInfo.InvariantCulture) : null)?.SetAttributeValue("valueText", Enum.GetName(typeof(CondicionesIVA), paciente.CondicionIVA) ?? "");
            // EsGravado comes from the first coverage and uses the same integer code and
            // member-name label as CondicionIVA.
            xml.SetXElement(_paths.EsGravado, paciente.Coberturas?.FirstOrDefault()?.EsGravado != null ? ((int)paciente.Coberturas.FirstOrDefault().EsGravado.Value).ToString(CultureInfo.InvariantCulture) : null)?.SetAttributeValue("valueText", Enum.GetName(typeof(EsGravado), paciente.Coberturas?.FirstOrDefault()?.EsGravado) ?? "");
            xml.SetXElement(_paths.CUIT, paciente.CUIT);

            // Datos Personales
            xml.SetXElement(_paths.DocNroTramite, paciente.DocNroTramite);
            xml.SetXElement(_paths.NombreSocial, paciente.NombreSocial);
            xml.SetXElement(_paths.CPF, paciente.CPF);
            // Nullable flags are always written as "true" or "false", so a null flag reads back as
            // false after a round trip; for example CPFNo null writes "false" and parses to false.
            xml.SetXElement(_paths.CPFNo, paciente.CPFNo == true ? "true" : "false");
            xml.SetXElement(_paths.RG, paciente.RG);
            xml.SetXElement(_paths.Nacionalidad, paciente.Nacionalidad);
            xml.SetXElement(_paths.Pasaporte, paciente.Pasaporte);
            if (paciente.DomicilioResidencialDOMCEP != null)
            {
                // The DOMCEP text comes from GenerarString and is read back by LlenarDesdeString
                // in the parser; the element is skipped when the object is null.
                xml.SetXElement(_paths.DomicilioResidencialDOMCEP, paciente.DomicilioResidencialDOMCEP.GenerarString());
            }
            xml.SetXElement(_paths.TelefonoParticularDDD_BR, paciente.TelefonoParticularDDD_BR);
            xml.SetXElement(_paths.TelefonoParticularNum_BR, paciente.TelefonoParticularNum_BR);
            xml.SetXElement(_paths.TelefonoCelularDDD_BR, paciente.TelefonoCelularDDD_BR);
            xml.SetXElement(_paths.TelefonoCelularNum_BR, paciente.TelefonoCelularNum_BR);
            xml.SetXElement(_paths.TelefonoLaboralDDD_BR, paciente.TelefonoLaboralDDD_BR);
            xml.SetXElement(_paths.TelefonoLaboralNum_BR, paciente.TelefonoLaboralNum_BR);
            xml.SetXElement(_paths.EstCivil, paciente.EstCiv)?.SetAttributeValue("valueText", EstadosCivilesToString(paciente.EstCiv));
            xml.SetXElement(_paths.Profesion, paciente.Profesion);
            xml.SetXElement(_paths.Escolaridad, paciente.Escolaridad)?.SetAttributeValue("valueText", EscolaridadesToString(paciente.Escolaridad));
            xml.SetXElement(_paths.ContactoNombre, paciente.ContactoNombre);
            xml.SetXElement(_paths.HorarioContactoTelefono, paciente.HorarioContactoTelefono);
            // Only the date part is kept in "yyyy-MM-dd" form, so the time of day is lost on a
            // round trip.
            xml.SetXElement(_paths.SMSDataAutorizacion, paciente.SMSDataAutorizacion.HasValue ? paciente.SMSDataAutorizacion.Value.ToString("yyyy-MM-dd") : null);
            xml.SetXElement(_paths.SMSCancela, paciente.SMSCancela == true ? "true" : "false");
            xml.SetXElement(_paths.SMSHorarioDesde, paciente.SMSHorarioDesde);
            xml.SetXElement(_paths.SMSHorarioHasta, paciente.SMSHorarioHasta);
            xml.SetXElement(_paths.MailBR, paciente.MailBR);
            xml.SetXElement(_paths.MailBRNo, paciente.MailBRNo == true ? "true" : "false");
            xml.SetXElement(_paths.AcessoInternet, paciente.AcessoInternet == true ? "true" : "false");

            // Datos de Resp.Finance
            xml.SetXElement(_paths.ComoConocio, paciente.ComoConocio)?.SetAttributeValue("valueText", ComoConocioToString(paciente.ComoConocio));
            xml.SetXElement(_paths.ConjugeNombre, paciente.ConjugeNombre);
            xml.SetXElement(_paths.ConjugeCPF, paciente.ConjugeCPF);
            xml.SetXElement(_paths.EmpresaNombre, paciente.EmpresaNombre);
            if (paciente.DomicilioLaboralDOMCEP != null)
            {
                xml.SetXElement(_paths.EmpresaDOMCEP, paciente.DomicilioLaboralDOMCEP.GenerarString());
            }

            // The questionnaire fields go into the same document as the personal data, and each
            // section is written only when its paths are configured.
            if (_pathsRiesgoCaida != null)
            {
                // The label is "SIM" for "S", "NÃO" for any other non-blank value, and "" when
                // blank, which follows the S/N form that ParseXMLRiesgoCaida produces.
                xml.SetXElement(_pathsRiesgoCaida.RiscoQuedaSN, paciente.TieneRiesgo)?.SetAttributeValue("valueText", !string.IsNullOrWhiteSpace(paciente.TieneRiesgo) ? (paciente.TieneRiesgo == "S" ? "SIM" : "NÃO") : "");
                xml.SetXElement(_pathsRiesgoCaida.RiscoQuedaDet, paciente.Detalle);
                xml.SetXElement(_pathsRiesgoCaida.CondicionesReligEspiritual, paciente.ReligiosoEspiritual == true ? "true" : "false");
                xml.SetXElement(_pathsRiesgoCaida.CondicionesImportantesDet, paciente.CondicionesImportantesDet);
                xml.SetXElement(_pathsRiesgoCaida.BarrerraIdioma, paciente.BarreraIdioma == true ? "true" : "false");
                xml.SetXElement(_pathsRiesgoCaida.BarrerraAuditiva, paciente.BarreraAuditiva == true ? "true" : "false");
                xml.SetXElement(_pathsRiesgoCaida.VulnerabilidadIncapMental, paciente.IncapMental == true ? "true" : "false");
                xml.SetXElement(_pathsRiesgoCaida.VulnerabilidadIncapFisica, paciente.IncapFisica == true ? "true" : "false");
                xml.SetXElement(_pathsRiesgoCaida.VulnerabilidadIncapEmocional, paciente.IncapEmocional == true ? "true" : "false");
                // Stored as "1"/"0", or null when unset; the parser accepts "1" or "true" as true.
                xml.SetXElement(_pathsRiesgoCaida.BiometriaIsento, paciente.BiometriaIsento == null ? null : (paciente.BiometriaIsento.Value ? "1" : "0"));
            }

            if (_pathsInfoAdministrativa != null)
            {
                // The label is "SIM" only for exactly "S"; any other value, null included, gets
                // "NÃO".
                xml.SetXElement(_pathsInfoAdministrativa.DerechosDeberesSN, paciente.DerechosDeberes)?.SetAttributeValue("valueText", paciente.DerechosDeberes == "S" ? "SIM" : "NÃO");
                // The round-trip "o" format keeps date, time and kind, and DateTime.TryParse in
                // ParseXMLInfoAdministrativa reads it back.
                xml.SetXElement(_pathsInfoAdministrativa.DireitosDeveresData, paciente.DerechosDeberesFecha.HasValue ? paciente.DerechosDeberesFecha.Value.ToString("o") : null);
                xml.SetXElement(_pathsInfoAdministrativa.DireitosDeveresUsuario, paciente.DerechosDeberesUsuario);
            }

            if (_pathsResponsablePaciente != null)
            {
                xml.SetXElement(_pathsResponsablePaciente.NomeResponsavel, paciente.NombreResponsable);
                xml.SetXElement(_pathsResponsablePaciente.ParentescoResponsavel, paciente.ParentescoResponsable);
                xml.SetXElement(_pathsResponsablePaciente.CPFResponsavel, paciente.CPFResponsable);
                // These two flags are written as "S"/"N" rather than "true"/"false";
                // ParseXMLResponsablePaciente accepts either form.
                xml.SetXElement(_pathsResponsablePaciente.CPFResponsavelNo, paciente.CPFResponsableNo == null ? null : (paciente.CPFResponsableNo.Value ? "S" : "N"));
                xml.SetXElement(_pathsResponsablePaciente.RGResponsavel, paciente.RGResponsable);
                xml.SetXElement(_pathsResponsablePaciente.NacionalidadResponsavel, paciente.NacionalidadResponsable);
                xml.SetXElement(_pathsResponsablePaciente.PasaporteResponsavel, paciente.PasaporteResponsable);

                if (paciente.DomicilioResponsableDOMCEP != null)
                {
                    xml.SetXElement(_pathsResponsablePaciente.DomicilioDOMCEP, paciente.DomicilioResponsableDOMCEP.GenerarString());
                }

                xml.SetXElement(_pathsResponsablePaciente.ResponsavelMail, paciente.ResponsavelMail);
                xml.SetXElement(_pathsResponsablePaciente.ResponsavelMailBRNo, paciente.MailResponsableNo == null ? null : (paciente.MailResponsableNo.Value ? "S" : "N"));
            }

            return xml;
        }

        //MANEJO DE LAS DISTINTAS RELACIONES DE KEY Y VALUE
        #region METHOD
        private static bool? TitularidadStringToBool(string titularidad)
        {
            // Returns null both for null and for codes outside the table.
            if (titularidad == null)
                return null;

            if (Titularidades.ContainsKey(titularidad))
                return Titularidades[titularidad];

            return null;
        }

        /// <summary>
        /// Finds the key by its value; true and false each appear once, so SingleOrDefault finds
        /// one match, and a miss would give the default pair's null key.
        /// </summary>
        private static string TitularidadBoolToString(bool? titularidad)
        {
            if (titularidad == null)
                return null;

            return Titularidades.SingleOrDefault(t => t.Value == titularidad).Key;
        }

        /// <summary>
        /// Returns the label for a known code and null for null or unknown codes, the same pattern
        /// as the two lookups below.
        /// </summary>
        private static string ComoConocioToString(string comoConocio)
        {
            if (comoConocio == null)
                return null;

            if (MediosConocio.ContainsKey(comoConocio))
                return MediosConocio[comoConocio];

            return null;
        }

        private static string EstadosCivilesToString(string estadoCivilString)
        {
            if (estadoCivilString == null)
                return null;

            if (EstadosCiviles.ContainsKey(estadoCivilString))
                return EstadosCiviles[estadoCivilString];

            return null;
        }

        private static string EscolaridadesToString(string escolaridadString)
        {
            if (escolaridadString == null)
                return null;

            if (Escolaridades.ContainsKey(escolaridadString))
                return Escolaridades[escolaridadString];

            return null;
        }

        /// <summary>
        /// The table has both boolean keys, so the indexer always finds one once null is ruled out.
        /// </summary>
        private static string TitularidadesOdontoToString(bool? titularidadOdonto)
        {
            if (titularidadOdonto == null)
                return null;

            return TitularidadesOdonto[titularidadOdonto.Value];
        }
        #endregion
        /// <summary>
        /// Reads the text of the first element the XPath selects. It returns null when the path is
        /// blank, which is how an unconfigured field is skipped, and null when nothing matches. An
        /// empty element gives "", and an element with children gives all their text joined.
        /// </summary>
        private static string LeeValorXML(XDocument doc, string xPath)
        {
            if (string.IsNullOrWhiteSpace(xPath))
                return null;
            return doc.XPathSelectElement(xPath)?.Value;
        }

        #endregion

        #region Cuestionarios

        //PARSEO DE XML CUESTIONARIOS COMPLEMENTARIOS A DATOS PERSONALES.
        #region Riesgo de Caida
        public static void ParseXMLRiesgoCaida(Paciente paciente)
        {
            // Works like the other parsers, but also returns without changes when the document has
            // no element named "RiscoQueda" at any depth, so every fall-risk field keeps its value
            // when the section is absent.
            if (paciente == null || paciente?.XMLData == null || _pathsRiesgoCaida == null) return;

            var xmlDataForRiesgoCaida = paciente.XMLData.Descendants("RiscoQueda")?.FirstOrDefault();
            if (xmlDataForRiesgoCaida == null)
            {
                return;
            }

            var tieneRiesgo = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.RiscoQuedaSN);
            if (!string.IsNullOrWhiteSpace(tieneRiesgo))
            {
                // Normalizes to "S" or "N": "s" becomes "S", any other non-blank text becomes "N",
                // and a blank value keeps the earlier one.
                paciente.TieneRiesgo = tieneRiesgo.Equals("S", StringComparison.OrdinalIgnoreCase) ? "S" : "N";
            }
            paciente.Detalle = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.RiscoQuedaDet);
            paciente.ReligiosoEspiritual = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.CondicionesReligEspiritual)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.CondicionesImportantesDet = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.CondicionesImportantesDet);
            paciente.BarreraIdioma = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.BarrerraIdioma)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.BarreraAuditiva = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.BarrerraAuditiva)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.IncapMental = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.VulnerabilidadIncapMental)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.IncapFisica = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.VulnerabilidadIncapFisica)?.Equals("true", StringComparison.OrdinalIgnoreCase);
            paciente.IncapEmocional = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.VulnerabilidadIncapEmocional)?.Equals("true", StringComparison.OrdinalIgnoreCase);

            var biometriaIsento = LeeValorXML(paciente.XMLData, _pathsRiesgoCaida.BiometriaIsento);
            if (!string.IsNullOrWhiteSpace(biometriaIsento))
            {
                // Set only for non-blank text: "1" or "true" in any letter case give true, and
                // anything else gives false.
                paciente.BiometriaIsento = (biometriaIsento.Equals("1") || biometriaIsento.Equals("true", StringComparison.OrdinalIgnoreCase));
            }
        }
        #endregion

        #region Informações Administrativas

        //PARSEO DE XML CUESTIONARIOS COMPLEMENTARIOS A DATOS PERSONALES.
        public static void ParseXMLInfoAdministrativa(Paciente paciente)
        {
            // Unlike the fall-risk parser there is no section check, so a missing element sets
            // DerechosDeberes and its user to null; the date changes only when it parses.
            if (paciente == null || paciente.XMLData == null || _pathsInfoAdministrativa == null) return;

            paciente.DerechosDeberes = LeeValorXML(paciente.XMLData, _pathsInfoAdministrativa.DerechosDeberesSN);
            var derechosDeberesData = LeeValorXML(paciente.XMLData, _pathsInfoAdministrativa.DireitosDeveresData);
            if (!string.IsNullOrWhiteSpace(derechosDeberesData) && DateTime.TryParse(derechosDeberesData, out var parsedData))
            {
                paciente.DerechosDeberesFecha = parsedData;
            }

            paciente.DerechosDeberesUsuario = LeeValorXML(paciente.XMLData, _pathsInfoAdministrativa.DireitosDeveresUsuario);
        }
        #endregion

        #region Información del Responsable del Paciente

        //PARSEO DE XML CUESTIONARIOS COMPLEMENTARIOS A DATOS PERSONALES.
        public static void ParseXMLResponsablePaciente(Paciente paciente)
        {
            // Reads the responsible party's fields, returning early when the patient, its XML or
            // the path set is null; plain text fields become null when their element is absent.
            if (paciente == null || paciente.XMLData == null || _pathsResponsablePaciente == null) return;
            // Nombre Responsable
            paciente.NombreResponsable = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.NomeResponsavel);
            paciente.ParentescoResponsable = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.ParentescoResponsavel);
            paciente.CPFResponsable = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.CPFResponsavel);
            var cpfNoStr = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.CPFResponsavelNo);
            if (!string.IsNullOrWhiteSpace(cpfNoStr))
            {
                // Accepts both "true" and "S", the form the builder writes, in any letter case;
                // other non-blank text gives false, and blank keeps the earlier value.
                paciente.CPFResponsableNo = (cpfNoStr.Equals("true", StringComparison.OrdinalIgnoreCase) || cpfNoStr.Equals("S", StringComparison.OrdinalIgnoreCase));
            }
            paciente.RGResponsable = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.RGResponsavel);
            paciente.NacionalidadResponsable = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.NacionalidadResponsavel);
            paciente.PasaporteResponsable = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.PasaporteResponsavel);

            // Reuses the existing DOMCEP instance or creates one, so it is never null after this
            // method, and the builder will then always write its element.
            if (paciente.DomicilioResponsableDOMCEP == null)
            {
                paciente.DomicilioResponsableDOMCEP = new global::Zenmevo.Webfeel.Models.Models.CEPASCX();
            }
            paciente.DomicilioResponsableDOMCEP.LlenarDesdeString(LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.DomicilioDOMCEP));

            paciente.ResponsavelMail = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.ResponsavelMail);
            var mailBRNo = LeeValorXML(paciente.XMLData, _pathsResponsablePaciente.ResponsavelMailBRNo);
            if (!string.IsNullOrWhiteSpace(mailBRNo))
            {
                // Same rule as CPFResponsableNo: "true" or "S" give true, other non-blank text
                // gives false, and blank keeps the earlier value.
                paciente.MailResponsableNo = (mailBRNo.Equals("true", StringComparison.OrdinalIgnoreCase) || mailBRNo.Equals("S", StringComparison.OrdinalIgnoreCase));
            }
        }
        #endregion

        #endregion
    }
}
