/*
 * Converts generic role records (PersonRole, EntityRole) into typed domain objects, and converts
 * those objects to and from the XML payloads stored for each role. Most roles take the same path:
 * AppConfig.Mapper copies the shared properties, a ParseXML method reads role-specific values from
 * ParseConsolidatedXml using XPath expressions from the role definitions in configuration, and a
 * GenerateXML method writes the object back as a one-line XML string. Collection overloads apply
 * the single-item method in input order. The constructor reads the definitions once, and every
 * instance method of that object shares them.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.IO;
using System.Globalization;
using System.Diagnostics;
using static Zenmevo.Webfeel.Models.Enums;
using Zenmevo.ValdeRix.Config;

namespace Zenmevo.ValdeRix.Util
{
    /// <summary>
    /// Holds one XPath definition per role. When a role has no definition, its ParseXML method
    /// returns its argument unchanged and its GenerateXML method returns null. Callers can rely on
    /// that instead of checking the configuration themselves.
    /// </summary>
    public class Mappers
    {
        /// <summary>
        /// Root of the role definitions taken from WebfeelSettings. It may be null. The per-role
        /// fields below are read through the null-conditional operator, so in that case they all
        /// end up null and every role behaves as unconfigured.
        /// </summary>
        readonly RoleXmlDefinitions roleXmlDefinitions;
        readonly PacienteTemporarioXmlDefinition pacienteTemporarioXmlDefinition;
        readonly AgendableXmlDefinition agendableXmlDefinition;
        readonly AgendableQxXmlDefinition agendableQxXmlDefinition;
        readonly AgendableEmergenciasXmlDefinition agendableEmergenciasXmlDefinition;
        readonly ProfesionalXmlDefinition profesionalXmlDefinition;
        readonly UsuarioXmlDefinition usuarioXmlDefinition;
        readonly UsuarioWebXmlDefinition usuarioWebXmlDefinition;
        readonly CoberturaXmlDefinition coberturaXmlDefinition;
        readonly PlanXmlDefinition planXmlDefinition;
        readonly SedeXmlDefinition sedeXmlDefinition;
        readonly PrestadorXmlDefinition prestadorXmlDefinition;
        readonly EmpresaXmlDefinition empresaXmlDefinition;
        readonly SistemaExternoXmlDefinition sistemaExternoXmlDefinition;
        readonly EspecialidadXmlDefinition especialidadXmlDefinition; 
        readonly CandidatoXmlDefinition candidatoXmlDefinition;

        /// <summary>
        /// Reads AppConfig.Instance once. Because the fields are readonly, a change to the settings
        /// after construction is not seen by this instance. A new Mappers must be built to pick up
        /// new definitions.
        /// </summary>
        public Mappers()
        {
            roleXmlDefinitions = AppConfig.Instance.WebfeelSettings.RoleXmlDefinitions;
            pacienteTemporarioXmlDefinition = roleXmlDefinitions?.PacienteTemporario;
            agendableXmlDefinition = roleXmlDefinitions?.Agendable;
            agendableQxXmlDefinition = roleXmlDefinitions?.AgendableQx;
            agendableEmergenciasXmlDefinition = roleXmlDefinitions?.AgendableEmergencias;
            profesionalXmlDefinition = roleXmlDefinitions?.Profesional;
            usuarioXmlDefinition = roleXmlDefinitions?.Usuario;
            usuarioWebXmlDefinition = roleXmlDefinitions?.UsuarioWeb;
            coberturaXmlDefinition = roleXmlDefinitions?.Cobertura;
            planXmlDefinition = roleXmlDefinitions?.Plan;
            sedeXmlDefinition = roleXmlDefinitions?.Sede;
            prestadorXmlDefinition = roleXmlDefinitions?.Prestador;
            empresaXmlDefinition = roleXmlDefinitions?.Empresa;
            sistemaExternoXmlDefinition = roleXmlDefinitions?.SistemaExterno;
            especialidadXmlDefinition = roleXmlDefinitions?.Especialidad;
            candidatoXmlDefinition = roleXmlDefinitions?.Candidato;
        }

        #region Pacientes

        /// <summary>
        /// A null role returns null instead of going to the mapper. No XML is parsed for patients,
        /// so the result holds only what AppConfig.Mapper copies from the role.
        /// </summary>
        public Paciente Paciente(PersonRole personRole)
        {
            if (personRole == null)
            {
                return null;
            }

            return AppConfig.Mapper.Map<PersonRole, Paciente>(personRole);
        }

        /// <summary>
        /// Produces one entry per input role, in the same order, with a null entry for each null
        /// role. The sequence itself has no guard, so a null sequence throws as soon as the foreach
        /// starts.
        /// </summary>
        public IEnumerable<Paciente> Paciente(IEnumerable<PersonRole> personRoles)
        {
            List<Paciente> pacientes = new List<Paciente>();
            foreach (PersonRole personRole in personRoles)
            {
                pacientes.Add(Paciente(personRole));
            }
            return pacientes;
        }

        /// <summary>
        /// Takes an already mapped Paciente, not a role, so callers starting from role data go
        /// through Paciente(PersonRole) first. A null patient gives null.
        /// </summary>
        public PacienteTemporario PacienteTemporario(Paciente paciente)
        {
            if (paciente == null)
            {
                return null;
            }

            return AppConfig.Mapper.Map<Paciente, PacienteTemporario>(paciente);
        }

        public IEnumerable<PacienteTemporario> PacienteTemporario(IEnumerable<Paciente> pacientes)
        {
            List<PacienteTemporario> pacienteTemporarios = new List<PacienteTemporario>();
            foreach (var paciente in pacientes)
            {
                pacienteTemporarios.Add(PacienteTemporario(paciente));
            }
            return pacienteTemporarios;
        }

        /// <summary>
        /// Returns null when either the patient or the PacienteTemporario definition is missing.
        /// AddPersonInfo and AddExtraInfo append to payload.Root, so they depend on the
        /// estimated-age element written first having given the document a root.
        /// </summary>
        public string PacienteTemporarioGenerateXML(PacienteTemporario pacienteTemporario)
        {
            if (pacienteTemporario != null && pacienteTemporarioXmlDefinition != null)
            {
                XDocument payload = new XDocument();
                // The estimated age is turned into text with ToString() under the current culture.
                // It is the only role-specific field written for a temporary patient.
                payload.SetXElement(pacienteTemporarioXmlDefinition.EdadEstimadaProvisional, pacienteTemporario.EdadEstimadaProvisional.ToString());

                // Datos comunes
                AddPersonInfo(payload, pacienteTemporario);
                AddExtraInfo(payload, pacienteTemporario.ExtraInfo);

                // DisableFormatting gives the XML on a single line with no indentation. Every
                // generator in this class returns its payload this way.
                return payload.ToString(SaveOptions.DisableFormatting);

            }
            return null;
        }

        #endregion

        #region Agendables

        /// <summary>
        /// Maps the common role data, then overlays the values parsed from the consolidated XML.
        /// withStampData defaults to false, so the stamp signature, name, title and photo are read
        /// only when the caller asks for them.
        /// </summary>
        public Agendable Agendable(PersonRole personRole, bool withStampData = false)
        {
            if (personRole == null)
            {
                return null;
            }

            var agendable = AppConfig.Mapper.Map<PersonRole, Agendable>(personRole);
            return AgendableParseXML(agendable, withStampData);
        }

        /// <summary>
        /// Same as the PersonRole overload but starts from an EntityRole. Both share
        /// AgendableParseXML, so a parsing change applies to both entry points.
        /// </summary>
        public Agendable Agendable(EntityRole entityRole, bool withStampData = false)
        {
            if (entityRole == null)
            {
                return null;
            }

            var agendable = AppConfig.Mapper.Map<EntityRole, Agendable>(entityRole);
            return AgendableParseXML(agendable, withStampData);
        }

        /// <summary>
        /// Calls the single-role overload for each role with the same withStampData flag. A null
        /// role yields a null entry at its position, and the output keeps the input order.
        /// </summary>
        public IEnumerable<Agendable> Agendable(IEnumerable<PersonRole> personRoles, bool withStampData = false)
        {
            List<Agendable> agendables = new List<Agendable>();
            foreach (PersonRole personRole in personRoles)
            {
                agendables.Add(Agendable(personRole, withStampData));
            }
            return agendables;
        }

        public IEnumerable<Agendable> Agendable(IEnumerable<EntityRole> entityRoles, bool withStampData = false)
        {
            List<Agendable> agendables = new List<Agendable>();
            foreach (EntityRole entityRole in entityRoles)
            {
                agendables.Add(Agendable(entityRole, withStampData));
            }
            return agendables;
        }

        /// <summary>
        /// Fills the Agendable in place from its consolidated XML and returns that same instance,
        /// not a copy. When ParseConsolidatedXml or the definition is null, nothing is changed.
        /// </summary>
        public Agendable AgendableParseXML(Agendable agendable, bool withStampData)
        {
            if (agendable?.ParseConsolidatedXml != null && agendableXmlDefinition != null)
            {
                XDocument consolidatedDoc = agendable.ParseConsolidatedXml;

                // Each value is selected twice, once for the blank test and once for the result,
                // and empty or whitespace-only text becomes null. These two XPaths are queried
                // without first checking that they are set, so both must be configured in the
                // definition.
                agendable.MatriculaTipo = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.MatriculaTipo)?.Value) ? consolidatedDoc.XPathSelectElement(agendableXmlDefinition.MatriculaTipo)?.Value : null;
                agendable.MatriculaNro = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.MatriculaNro)?.Value) ? consolidatedDoc.XPathSelectElement(agendableXmlDefinition.MatriculaNro)?.Value : null;
                
                // Types and numbers are parallel lists separated by ';'. For example, type 'MN;2'
                // with numbers '111;222' sets MatriculaNacionalNro to '111' and
                // MatriculaProvincialNro to '222'.
                var numerosMatriculas = agendable.MatriculaNro?.Split(';');

                // Runs only when both lists are present. The number list must have at least as
                // many entries as the type list, or indexing numerosMatriculas throws
                // IndexOutOfRangeException. Extra numbers beyond the last type are ignored.
                if (agendable.MatriculaTipo != null && numerosMatriculas != null)
                {
                    agendable.MatriculaTipo.Split(';').Select( (tipo, i) => new { tipo, i }).ToList().ForEach(x =>
                    {
                        // Three spellings count as national: 'MN', 'Nacional' and '1'. Every other
                        // type, including an empty one, goes to the provincial number. If a kind
                        // appears twice, the later position wins because the loop overwrites the
                        // property.
                        if (x.tipo == "MN" || x.tipo == "Nacional" || x.tipo == "1")
                        {
                            agendable.MatriculaNacionalNro = numerosMatriculas[x.i];
                        }
                        else
                        {
                            agendable.MatriculaProvincialNro = numerosMatriculas[x.i];
                        }
                    });
                }

                // Each stamp field is read only when its XPath is configured and its element has
                // non-blank text. Otherwise it is set to null, which also clears any value the
                // mapper had copied in.
                if (withStampData)
                {
                    agendable.StampSignature = string.IsNullOrWhiteSpace(agendableXmlDefinition.StampSignature) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.StampSignature)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.StampSignature)?.Value;
                    agendable.StampName = string.IsNullOrWhiteSpace(agendableXmlDefinition.StampName) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.StampName)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.StampName)?.Value;
                    agendable.StampTitle = string.IsNullOrWhiteSpace(agendableXmlDefinition.StampTitle) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.StampTitle)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.StampTitle)?.Value;
                    agendable.Photo = string.IsNullOrWhiteSpace(agendableXmlDefinition.Photo) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.Photo)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.Photo)?.Value;
                }

                // CUIT, ProvinciaID, Email and Celular are read whatever withStampData is, using
                // the same configured-path and non-blank checks as the stamp fields.
                agendable.CUIT = string.IsNullOrWhiteSpace(agendableXmlDefinition.CUIT) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.CUIT)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.CUIT)?.Value;
                agendable.ProvinciaID = string.IsNullOrWhiteSpace(agendableXmlDefinition.ProvinciaID) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.ProvinciaID)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.ProvinciaID)?.Value;
                
                agendable.Email = string.IsNullOrWhiteSpace(agendableXmlDefinition.Email) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.Email)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.Email)?.Value;
                agendable.Celular = string.IsNullOrWhiteSpace(agendableXmlDefinition.Celular) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableXmlDefinition.Celular)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableXmlDefinition.Celular)?.Value;

            }

            return agendable;
        }

        /// <summary>
        /// Reparses objects that already exist, for example ones built without XML parsing. The
        /// output keeps the count and order of the input, and each element is the same instance,
        /// updated in place.
        /// </summary>
        public IEnumerable<Agendable> AgendableParseXML(IEnumerable<Agendable> agendables, bool withStampData)
        {
            List<Agendable> agendablesParseados = new List<Agendable>();
            foreach (Agendable agendable in agendables)
            {
                agendablesParseados.Add(AgendableParseXML(agendable, withStampData));
            }
            return agendablesParseados;
        }

        /// <summary>
        /// Returns null when there is no agendable or no definition. Otherwise it builds the role
        /// fields, makes sure the document has a root element, then appends the common person data
        /// and the extra info.
        /// </summary>
        public string AgendableGenerateXML(Agendable agendable)
        {
            if (agendable != null && agendableXmlDefinition != null)
            {
                // Datos del rol
                XDocument payload = new XDocument();

                string matriculaTipo = null;
                string matriculaNumero = null;

                // The combined MatriculaNro and MatriculaTipo reach
                // llenarMatriculasNacionalProvincial only when at least one split number is empty
                // and both combined fields have text. When both split numbers are already set, the
                // combined fields are not consulted.
                if (string.IsNullOrEmpty(agendable.MatriculaNacionalNro) || string.IsNullOrEmpty(agendable.MatriculaProvincialNro))
                {
                    if (!(string.IsNullOrEmpty(agendable.MatriculaNro) || string.IsNullOrEmpty(agendable.MatriculaTipo)))
                    {
                        agendable.llenarMatriculasNacionalProvincial();
                    }

                }

                // Rebuilds the combined fields with code '1' for national and '2' for provincial,
                // national first. National '111' plus provincial '222' gives type '1;2' and number
                // '111;222'. A provincial number alone gives '2' and '222'. With neither, both
                // stay null.
                if (!(string.IsNullOrEmpty(agendable.MatriculaNacionalNro)))
                {
                    matriculaTipo = "1";
                    matriculaNumero = agendable.MatriculaNacionalNro;
                }
                if (!(string.IsNullOrEmpty(agendable.MatriculaProvincialNro)))
                {
                    matriculaTipo = string.IsNullOrEmpty(matriculaTipo) ? "2" : matriculaTipo + ";2";
                    matriculaNumero = string.IsNullOrEmpty(matriculaNumero) ? agendable.MatriculaProvincialNro : agendable.MatriculaNacionalNro + ";" + agendable.MatriculaProvincialNro;
                }

                payload.SetXElement(agendableXmlDefinition.MatriculaTipo, matriculaTipo);
                payload.SetXElement(agendableXmlDefinition.MatriculaNro, matriculaNumero);
                payload.SetXElement(agendableXmlDefinition.CUIT, agendable.CUIT);
                payload.SetXElement(agendableXmlDefinition.ProvinciaID, agendable.ProvinciaID);

                // The stamp fields and Photo are written no matter what withStampData was when
                // parsing. An object parsed without stamp data writes whatever those properties
                // hold at this point.
                payload.SetXElement(agendableXmlDefinition.StampSignature, agendable.StampSignature);
                payload.SetXElement(agendableXmlDefinition.StampName, agendable.StampName);
                payload.SetXElement(agendableXmlDefinition.StampTitle, agendable.StampTitle);
                payload.SetXElement(agendableXmlDefinition.Photo, agendable.Photo);
                payload.SetXElement(agendableXmlDefinition.Celular, agendable.Celular);
                payload.SetXElement(agendableXmlDefinition.Email, agendable.Email);

                // An empty XDocument prints as an empty string. When nothing above produced
                // content, an empty element is set at the parent of the MatriculaTipo path, found
                // by dropping the last '/' segment: 'A/B/MatriculaTipo' gives 'A/B'. This gives
                // AddPersonInfo and AddExtraInfo a root to append to.
                if (string.IsNullOrWhiteSpace(payload.ToString()))
                {
                    var splitedDefinition = agendableXmlDefinition.MatriculaTipo.Split(new char[] { '/' });
                    var key = string.Join("/", splitedDefinition.Take(splitedDefinition.Length - 1));
                    payload.SetXElement(key, "");
                }

                // Datos comunes
                AddPersonInfo(payload, agendable);
                AddExtraInfo(payload, agendable.ExtraInfo);

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region AgendablesQx

        /// <summary>
        /// Mirrors the Agendable entry points for AgendableQx. The mapped object always goes
        /// through AgendableQxParseXML, with stamp data read only on request.
        /// </summary>
        public AgendableQx AgendableQx(PersonRole personRole, bool withStampData = false)
        {
            if (personRole == null)
            {
                return null;
            }

            var agendable = AppConfig.Mapper.Map<PersonRole, AgendableQx>(personRole);
            return AgendableQxParseXML(agendable, withStampData);
        }

        public AgendableQx AgendableQx(EntityRole entityRole, bool withStampData = false)
        {
            if (entityRole == null)
            {
                return null;
            }

            var agendable = AppConfig.Mapper.Map<EntityRole, AgendableQx>(entityRole);
            return AgendableQxParseXML(agendable, withStampData);
        }

        public IEnumerable<AgendableQx> AgendableQx(IEnumerable<PersonRole> personRoles, bool withStampData = false)
        {
            List<AgendableQx> agendables = new List<AgendableQx>();
            foreach (PersonRole personRole in personRoles)
            {
                agendables.Add(AgendableQx(personRole, withStampData));
            }
            return agendables;
        }

        public IEnumerable<AgendableQx> AgendableQx(IEnumerable<EntityRole> entityRoles, bool withStampData = false)
        {
            List<AgendableQx> agendables = new List<AgendableQx>();
            foreach (EntityRole entityRole in entityRoles)
            {
                agendables.Add(AgendableQx(entityRole, withStampData));
            }
            return agendables;
        }

        /// <summary>
        /// Unlike AgendableParseXML, this does not store MatriculaTipo or MatriculaNro on the
        /// object. It only uses them to fill the national and provincial numbers.
        /// </summary>
        public AgendableQx AgendableQxParseXML(AgendableQx agendable, bool withStampData)
        {
            if (agendable?.ParseConsolidatedXml != null && agendableQxXmlDefinition != null)
            {
                XDocument consolidatedDoc = agendable.ParseConsolidatedXml;

                string matriculaTipo = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.MatriculaTipo)?.Value) ? consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.MatriculaTipo)?.Value : null;
                // The number list is null when its element is blank. If types are present while
                // the numbers are blank, indexing matriculasNro throws NullReferenceException, so
                // both elements must be filled together.
                string[] matriculasNro = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.MatriculaNro)?.Value) ? consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.MatriculaNro)?.Value.Split(';') : null;
                
                int i = 0;
                if (matriculaTipo != null)
                {
                    foreach (var tipo in matriculaTipo.Split(';'))
                    {
                        // Only the code '1' is national here, so 'MN' or 'Nacional' are stored as
                        // provincial, unlike AgendableParseXML. The counter i pairs each type with
                        // the number at the same position.
                        if (tipo == "1")
                        {
                            agendable.MatriculaNacionalNro = matriculasNro[i];
                        }
                        else
                        {
                            agendable.MatriculaProvincialNro = matriculasNro[i];
                        }

                        i++;
                    }
                }

                // For this role Email is read only together with the stamp data. Especialidad and
                // Celular below are read every time.
                if (withStampData)
                {
                    agendable.StampSignature = string.IsNullOrWhiteSpace(agendableQxXmlDefinition.StampSignature) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.StampSignature)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.StampSignature)?.Value;
                    agendable.StampName = string.IsNullOrWhiteSpace(agendableQxXmlDefinition.StampName) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.StampName)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.StampName)?.Value;
                    agendable.StampTitle = string.IsNullOrWhiteSpace(agendableQxXmlDefinition.StampTitle) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.StampTitle)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.StampTitle)?.Value;
                    agendable.Photo = string.IsNullOrWhiteSpace(agendableQxXmlDefinition.Photo) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Photo)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Photo)?.Value;
                    agendable.Email = string.IsNullOrWhiteSpace(agendableQxXmlDefinition.Email) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Email)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Email)?.Value;
                }

                agendable.Especialidad = string.IsNullOrWhiteSpace(agendableQxXmlDefinition.Especialidad) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Especialidad)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Especialidad)?.Value; 
                agendable.Celular = string.IsNullOrWhiteSpace(agendableQxXmlDefinition.Celular) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Celular)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.Celular)?.Value;

                // The expiry date is parsed with es-AR first and invariant culture as the
                // fallback, matching how AgendableQxGenerateXML writes it. A present but
                // unparseable value leaves the property as the mapper set it. A blank value or an
                // unset path clears it to null.
                if (!string.IsNullOrWhiteSpace(agendableQxXmlDefinition.FechaVencimientoInscripcionSSS) && !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.FechaVencimientoInscripcionSSS)?.Value))
                {
                    var stringDate = consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.FechaVencimientoInscripcionSSS)?.Value;
                    DateTime date;
                    if (DateTime.TryParse(stringDate, new CultureInfo("es-AR"), DateTimeStyles.None, out date) || DateTime.TryParse(stringDate, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        agendable.FechaVencimientoInscripcionSSS = date;
                    }
                }
                else
                {
                    agendable.FechaVencimientoInscripcionSSS = null;
                }

                // Same parse order and the same null handling as the SSS expiry date above.
                if (!string.IsNullOrWhiteSpace(agendableQxXmlDefinition.FechaVencimientoPolizaMalaPraxis) && !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.FechaVencimientoPolizaMalaPraxis)?.Value))
                {
                    var stringDate = consolidatedDoc.XPathSelectElement(agendableQxXmlDefinition.FechaVencimientoPolizaMalaPraxis)?.Value;
                    DateTime date;
                    if (DateTime.TryParse(stringDate, new CultureInfo("es-AR"), DateTimeStyles.None, out date) || DateTime.TryParse(stringDate, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                    {
                        agendable.FechaVencimientoPolizaMalaPraxis = date;
                    }
                }
                else
                {
                    agendable.FechaVencimientoPolizaMalaPraxis = null;
                }
            }

            return agendable;
        }

        /// <summary>
        /// Applies AgendableQxParseXML to each element in order and returns a new list holding the
        /// same, updated instances.
        /// </summary>
        public IEnumerable<AgendableQx> AgendableQxParseXML(IEnumerable<AgendableQx> agendables, bool withStampData)
        {
            List<AgendableQx> agendablesParseados = new List<AgendableQx>();
            foreach (AgendableQx agendable in agendables)
            {
                agendablesParseados.Add(AgendableQxParseXML(agendable, withStampData));
            }
            return agendablesParseados;
        }

        /// <summary>
        /// Unlike AgendableGenerateXML, this does not try to derive the split numbers from the
        /// combined fields. Only MatriculaNacionalNro and MatriculaProvincialNro feed the type and
        /// number strings.
        /// </summary>
        public string AgendableQxGenerateXML(AgendableQx agendable)
        {
            if (agendable != null && agendableQxXmlDefinition != null)
            {
                // Datos del rol
                XDocument payload = new XDocument();

                string matriculaTipo = null;
                string matriculaNumero = null;

                // A national number alone gives type '1'. Adding a provincial number turns the
                // strings into '1;2' and the two numbers joined with ';', national first, which is
                // the layout AgendableQxParseXML splits.
                if (!(string.IsNullOrEmpty(agendable.MatriculaNacionalNro)))
                {
                    matriculaTipo = "1";
                    matriculaNumero = agendable.MatriculaNacionalNro;
                }
                if (!(string.IsNullOrEmpty(agendable.MatriculaProvincialNro)))
                {
                    matriculaTipo = string.IsNullOrEmpty(matriculaTipo) ? "2" : matriculaTipo + ";2";
                    matriculaNumero = string.IsNullOrEmpty(matriculaNumero) ? agendable.MatriculaProvincialNro : matriculaNumero + ";" + agendable.MatriculaProvincialNro;
                }

                payload.SetXElement(agendableQxXmlDefinition.MatriculaTipo, matriculaTipo);
                payload.SetXElement(agendableQxXmlDefinition.MatriculaNro, matriculaNumero);
                payload.SetXElement(agendableQxXmlDefinition.StampSignature, agendable.StampSignature);
                payload.SetXElement(agendableQxXmlDefinition.StampName, agendable.StampName);
                payload.SetXElement(agendableQxXmlDefinition.StampTitle, agendable.StampTitle);
                payload.SetXElement(agendableQxXmlDefinition.Photo, agendable.Photo);
                payload.SetXElement(agendableQxXmlDefinition.Email, agendable.Email);
                // The dates are written in es-AR culture, giving "" when empty, so the text does
                // not depend on the server culture. It is read back with es-AR and then invariant.
                payload.SetXElement(agendableQxXmlDefinition.FechaVencimientoInscripcionSSS, agendable.FechaVencimientoInscripcionSSS?.ToString(new CultureInfo("es-AR")) ?? "");
                payload.SetXElement(agendableQxXmlDefinition.FechaVencimientoPolizaMalaPraxis, agendable.FechaVencimientoPolizaMalaPraxis?.ToString(new CultureInfo("es-AR")) ?? "");
                payload.SetXElement(agendableQxXmlDefinition.Especialidad, agendable.Especialidad);
                payload.SetXElement(agendableQxXmlDefinition.Celular, agendable.Celular);

                // Creates a root for an otherwise empty payload from the parent of the
                // MatriculaTipo path, the same way as AgendableGenerateXML.
                if (string.IsNullOrWhiteSpace(payload.ToString()))
                {
                    var splitedDefinition = agendableQxXmlDefinition.MatriculaTipo.Split(new char[] { '/' });
                    var key = string.Join("/", splitedDefinition.Take(splitedDefinition.Length - 1));
                    payload.SetXElement(key, "");
                }

                // Datos comunes
                AddPersonInfo(payload, agendable);
                AddExtraInfo(payload, agendable.ExtraInfo);

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region AgendablesEmergencias

        /// <summary>
        /// AgendableEmergencias follows the same map-then-parse pattern as the other agendable
        /// kinds, from either a PersonRole or an EntityRole.
        /// </summary>
        public AgendableEmergencias AgendableEmergencias(PersonRole personRole, bool withStampData = false)
        {
            if (personRole == null)
            {
                return null;
            }

            var agendable = AppConfig.Mapper.Map<PersonRole, AgendableEmergencias>(personRole);
            return AgendableEmergenciasParseXML(agendable, withStampData);
        }

        public AgendableEmergencias AgendableEmergencias(EntityRole entityRole, bool withStampData = false)
        {
            if (entityRole == null)
            {
                return null;
            }

            var agendable = AppConfig.Mapper.Map<EntityRole, AgendableEmergencias>(entityRole);
            return AgendableEmergenciasParseXML(agendable, withStampData);
        }

        public IEnumerable<AgendableEmergencias> AgendableEmergencias(IEnumerable<PersonRole> personRoles, bool withStampData = false)
        {
            List<AgendableEmergencias> agendables = new List<AgendableEmergencias>();
            foreach (PersonRole personRole in personRoles)
            {
                agendables.Add(AgendableEmergencias(personRole, withStampData));
            }
            return agendables;
        }

        public IEnumerable<AgendableEmergencias> AgendableEmergencias(IEnumerable<EntityRole> entityRoles, bool withStampData = false)
        {
            List<AgendableEmergencias> agendables = new List<AgendableEmergencias>();
            foreach (EntityRole entityRole in entityRoles)
            {
                agendables.Add(AgendableEmergencias(entityRole, withStampData));
            }
            return agendables;
        }

        /// <summary>
        /// Reads only the registration numbers and, when withStampData is true, the stamp fields
        /// and Email. This role has no dates, Especialidad or Celular.
        /// </summary>
        public AgendableEmergencias AgendableEmergenciasParseXML(AgendableEmergencias agendable, bool withStampData)
        {
            if (agendable?.ParseConsolidatedXml != null && agendableEmergenciasXmlDefinition != null)
            {
                XDocument consolidatedDoc = agendable.ParseConsolidatedXml;

                string matriculaTipo = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.MatriculaTipo)?.Value) ? consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.MatriculaTipo)?.Value : null;
                // As in AgendableQxParseXML, types without numbers throw NullReferenceException. A
                // number list shorter than the type list throws IndexOutOfRangeException.
                string[] matriculasNro = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.MatriculaNro)?.Value) ? consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.MatriculaNro)?.Value.Split(';') : null;

                int i = 0;
                if (matriculaTipo != null)
                {
                    foreach (var tipo in matriculaTipo.Split(';'))
                    {
                        // Only '1' maps to the national number. Any other type overwrites the
                        // provincial one, so with two non-national types the later number is kept.
                        if (tipo == "1")
                        {
                            agendable.MatriculaNacionalNro = matriculasNro[i];
                        }
                        else
                        {
                            agendable.MatriculaProvincialNro = matriculasNro[i];
                        }

                        i++;
                    }
                }

                if (withStampData)
                {
                    agendable.StampSignature = string.IsNullOrWhiteSpace(agendableEmergenciasXmlDefinition.StampSignature) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.StampSignature)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.StampSignature)?.Value;
                    agendable.StampName = string.IsNullOrWhiteSpace(agendableEmergenciasXmlDefinition.StampName) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.StampName)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.StampName)?.Value;
                    agendable.StampTitle = string.IsNullOrWhiteSpace(agendableEmergenciasXmlDefinition.StampTitle) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.StampTitle)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.StampTitle)?.Value;
                    agendable.Photo = string.IsNullOrWhiteSpace(agendableEmergenciasXmlDefinition.Photo) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.Photo)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.Photo)?.Value;
                    agendable.Email = string.IsNullOrWhiteSpace(agendableEmergenciasXmlDefinition.Email) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.Email)?.Value) ? null : consolidatedDoc.XPathSelectElement(agendableEmergenciasXmlDefinition.Email)?.Value;
                }
            }

            return agendable;
        }

        public IEnumerable<AgendableEmergencias> AgendableEmergenciasParseXML(IEnumerable<AgendableEmergencias> agendables, bool withStampData)
        {
            List<AgendableEmergencias> agendablesParseados = new List<AgendableEmergencias>();
            foreach (AgendableEmergencias agendable in agendables)
            {
                agendablesParseados.Add(AgendableEmergenciasParseXML(agendable, withStampData));
            }
            return agendablesParseados;
        }

        /// <summary>
        /// Builds the same matricula strings as the AgendableQx generator. Email and the stamp
        /// fields are always written, although parsing reads them only with stamp data.
        /// </summary>
        public string AgendableEmergenciasGenerateXML(AgendableEmergencias agendable)
        {
            if (agendable != null && agendableEmergenciasXmlDefinition != null)
            {
                // Datos del rol
                XDocument payload = new XDocument();

                string matriculaTipo = null;
                string matriculaNumero = null;

                if (!(string.IsNullOrEmpty(agendable.MatriculaNacionalNro)))
                {
                    matriculaTipo = "1";
                    matriculaNumero = agendable.MatriculaNacionalNro;
                }
                if (!(string.IsNullOrEmpty(agendable.MatriculaProvincialNro)))
                {
                    matriculaTipo = string.IsNullOrEmpty(matriculaTipo) ? "2" : matriculaTipo + ";2";
                    matriculaNumero = string.IsNullOrEmpty(matriculaNumero) ? agendable.MatriculaProvincialNro : matriculaNumero + ";" + agendable.MatriculaProvincialNro;
                }

                payload.SetXElement(agendableEmergenciasXmlDefinition.MatriculaTipo, matriculaTipo);
                payload.SetXElement(agendableEmergenciasXmlDefinition.MatriculaNro, matriculaNumero);
                payload.SetXElement(agendableEmergenciasXmlDefinition.StampSignature, agendable.StampSignature);
                payload.SetXElement(agendableEmergenciasXmlDefinition.StampName, agendable.StampName);
                payload.SetXElement(agendableEmergenciasXmlDefinition.StampTitle, agendable.StampTitle);
                payload.SetXElement(agendableEmergenciasXmlDefinition.Photo, agendable.Photo);
                payload.SetXElement(agendableEmergenciasXmlDefinition.Email, agendable.Email);

                // Root fallback for an empty payload, taken from the parent of the MatriculaTipo
                // path as in the other agendable generators.
                if (string.IsNullOrWhiteSpace(payload.ToString()))
                {
                    var splitedDefinition = agendableEmergenciasXmlDefinition.MatriculaTipo.Split(new char[] { '/' });
                    var key = string.Join("/", splitedDefinition.Take(splitedDefinition.Length - 1));
                    payload.SetXElement(key, "");
                }

                // Datos comunes
                AddPersonInfo(payload, agendable);
                AddExtraInfo(payload, agendable.ExtraInfo);

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region Profesionales

        /// <summary>
        /// Profesional has no withStampData option, so every configured field is parsed on each
        /// call.
        /// </summary>
        public Profesional Profesional(PersonRole personRole)
        {
            if (personRole == null)
            {
                return null;
            }

            var profesional = AppConfig.Mapper.Map<PersonRole, Profesional>(personRole);
            return ProfesionalParseXML(profesional);
        }

        public Profesional Profesional(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var profesional = AppConfig.Mapper.Map<EntityRole, Profesional>(entityRole);
            return ProfesionalParseXML(profesional);
        }

        public IEnumerable<Profesional> Profesional(IEnumerable<PersonRole> personRoles)
        {
            List<Profesional> profesionales = new List<Profesional>();
            foreach (PersonRole personRole in personRoles)
            {
                profesionales.Add(Profesional(personRole));
            }
            return profesionales;
        }

        public IEnumerable<Profesional> Profesional(IEnumerable<EntityRole> entityRoles)
        {
            List<Profesional> profesionales = new List<Profesional>();
            foreach (EntityRole entityRole in entityRoles)
            {
                profesionales.Add(Profesional(entityRole));
            }
            return profesionales;
        }

        /// <summary>
        /// Toma los campos de la definicion en WebfeelSettings y recorre el xml para mapearlos en el objeto
        /// </summary>
        public Profesional ProfesionalParseXML(Profesional profesional)
        {
            if (profesional?.ParseConsolidatedXml != null && profesionalXmlDefinition != null)
            {
                XDocument consolidatedDoc = profesional.ParseConsolidatedXml;

                // Unlike the agendable parsers, MatriculaTipo and MatriculaNro are kept as the raw
                // ';'-joined strings and are not split into national and provincial numbers.
                profesional.MatriculaTipo = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaTipo)?.Value) ? consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaTipo)?.Value : null;
                profesional.MatriculaNro = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaNro)?.Value) ? consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaNro)?.Value : null;
                
                // Each optional field checks its XPath first. A definition that leaves DNI,
                // CodProfesionalSisa, IdProfesionalEges, the auxiliary registrations or
                // EstadoRegistro empty gives null for them instead of querying with an empty path.
                profesional.DNI = string.IsNullOrWhiteSpace(profesionalXmlDefinition.DNI) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.DNI)?.Value) ? null : consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.DNI)?.Value;
                profesional.CodProfesionalSisa = string.IsNullOrWhiteSpace(profesionalXmlDefinition.CodProfesionalSisa) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.CodProfesionalSisa)?.Value) ? null : consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.CodProfesionalSisa)?.Value;
                profesional.IdProfesionalEges = string.IsNullOrWhiteSpace(profesionalXmlDefinition.IdProfesionalEges) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.IdProfesionalEges)?.Value) ? null : consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.IdProfesionalEges)?.Value;
                profesional.MatriculaNacionalAuxiliar = string.IsNullOrWhiteSpace(profesionalXmlDefinition.MatriculaNacionalAuxiliar) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaNacionalAuxiliar)?.Value) ? null : consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaNacionalAuxiliar)?.Value;
                profesional.MatriculaProvincialAuxiliar = string.IsNullOrWhiteSpace(profesionalXmlDefinition.MatriculaProvincialAuxiliar) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaProvincialAuxiliar)?.Value) ? null : consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.MatriculaProvincialAuxiliar)?.Value;
                profesional.EstadoRegistro = string.IsNullOrWhiteSpace(profesionalXmlDefinition.EstadoRegistro) || string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.EstadoRegistro)?.Value) ? null : consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.EstadoRegistro)?.Value;

                // Tries invariant culture with RoundtripKind first, which accepts the 'o' text
                // written by ProfesionalGenerateXML and keeps its DateTimeKind. Then it falls back
                // to es-AR. The order is the reverse of AgendableQxParseXML.
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.FechaSolicitud) && !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.FechaSolicitud)?.Value))
                {
                    var stringDate = consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.FechaSolicitud)?.Value;
                    DateTime date;
                    if (DateTime.TryParse(stringDate, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) || DateTime.TryParse(stringDate, new CultureInfo("es-AR"), DateTimeStyles.None, out date))
                    {
                        profesional.FechaSolicitud = date;
                    }
                }
                else
                {
                    profesional.FechaSolicitud = null;
                }

                // FechaAprobacion follows the same rules. A blank value or unset path clears it to
                // null, and an unparseable value leaves the mapped value in place.
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.FechaAprobacion) && !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.FechaAprobacion)?.Value))
                {
                    var stringDate = consolidatedDoc.XPathSelectElement(profesionalXmlDefinition.FechaAprobacion)?.Value;
                    DateTime date;
                    if (DateTime.TryParse(stringDate, System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out date) || DateTime.TryParse(stringDate, new CultureInfo("es-AR"), DateTimeStyles.None, out date))
                    {
                        profesional.FechaAprobacion = date;
                    }
                }
                else
                {
                    profesional.FechaAprobacion = null;
                }
            }

            return profesional;
        }

        public IEnumerable<Profesional> ProfesionalParseXML(IEnumerable<Profesional> profesionals)
        {
            List<Profesional> profesionalsParseados = new List<Profesional>();
            foreach (Profesional profesional in profesionals)
            {
                profesionalsParseados.Add(ProfesionalParseXML(profesional));
            }
            return profesionalsParseados;
        }
        /// <summary>
        /// MatriculaTipo and MatriculaNro are always written. Every other field is written only
        /// when its XPath is configured, so an empty path in the definition never reaches
        /// SetXElement.
        /// </summary>
        public string ProfesionalGenerateXML(Profesional profesional)
        {
            if (profesional != null && profesionalXmlDefinition != null)
            {
                // Datos del rol
                XDocument payload = new XDocument();
                payload.SetXElement(profesionalXmlDefinition.MatriculaTipo, profesional.MatriculaTipo);
                payload.SetXElement(profesionalXmlDefinition.MatriculaNro, profesional.MatriculaNro);

                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.DNI))
                {
                    payload.SetXElement(profesionalXmlDefinition.DNI, profesional.DNI);
                }
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.CodProfesionalSisa))
                {
                    payload.SetXElement(profesionalXmlDefinition.CodProfesionalSisa, profesional.CodProfesionalSisa);
                }
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.IdProfesionalEges))
                {
                    payload.SetXElement(profesionalXmlDefinition.IdProfesionalEges, profesional.IdProfesionalEges);
                }
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.MatriculaNacionalAuxiliar))
                {
                    payload.SetXElement(profesionalXmlDefinition.MatriculaNacionalAuxiliar, profesional.MatriculaNacionalAuxiliar);
                }
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.MatriculaProvincialAuxiliar))
                {
                    payload.SetXElement(profesionalXmlDefinition.MatriculaProvincialAuxiliar, profesional.MatriculaProvincialAuxiliar);
                }
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.EstadoRegistro))
                {
                    payload.SetXElement(profesionalXmlDefinition.EstadoRegistro, profesional.EstadoRegistro);
                }
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.FechaSolicitud))
                {
                    // Uses the round-trip 'o' format under invariant culture, so the text does not
                    // depend on the server culture. A null date passes null to SetXElement.
                    payload.SetXElement(profesionalXmlDefinition.FechaSolicitud, profesional.FechaSolicitud?.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                }
                if (!string.IsNullOrWhiteSpace(profesionalXmlDefinition.FechaAprobacion))
                {
                    payload.SetXElement(profesionalXmlDefinition.FechaAprobacion, profesional.FechaAprobacion?.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
                }

                // Root fallback, as in the agendable generators, built from the parent of the
                // MatriculaTipo path.
                if (string.IsNullOrWhiteSpace(payload.ToString()))
                {
                    var splitedDefinition = profesionalXmlDefinition.MatriculaTipo.Split(new char[] { '/' });
                    var key = string.Join("/", splitedDefinition.Take(splitedDefinition.Length - 1));
                    payload.SetXElement(key, "");
                }

                // Datos comunes
                AddPersonInfo(payload, profesional);
                AddExtraInfo(payload, profesional.ExtraInfo);

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;

        }

        #endregion

        #region Usuarios

        /// <summary>
        /// Users map from either role kind and then read their credential fields from the
        /// consolidated XML.
        /// </summary>
        public Usuario Usuario(PersonRole personRole)
        {
            if (personRole == null)
            {
                return null;
            }

            var usuario = AppConfig.Mapper.Map<PersonRole, Usuario>(personRole);
            return UsuarioParseXML(usuario);
        }

        public Usuario Usuario(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var usuario = AppConfig.Mapper.Map<EntityRole, Usuario>(entityRole);
            return UsuarioParseXML(usuario);
        }

        public IEnumerable<Usuario> Usuario(IEnumerable<PersonRole> personRoles)
        {
            // Keeps input order, with a null entry for each null role.
            List<Usuario> useres = new List<Usuario>();
            foreach (PersonRole personRole in personRoles)
            {
                useres.Add(Usuario(personRole));
            }
            return useres;
        }

        public IEnumerable<Usuario> Usuario(IEnumerable<EntityRole> entityRoles)
        {
            List<Usuario> useres = new List<Usuario>();
            foreach (EntityRole entityRole in entityRoles)
            {
                useres.Add(Usuario(entityRole));
            }
            return useres;
        }

        public Usuario UsuarioParseXML(Usuario usuario)
        {
            if (usuario?.ParseConsolidatedXml != null && usuarioXmlDefinition != null)
            {
                XDocument consolidatedDoc = usuario.ParseConsolidatedXml;

                // The value at the Clave path is stored in HashedPassword, and blank text becomes
                // null. None of these four paths is checked before querying, so each must be set
                // in the definition.
                usuario.Alias = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.Alias)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.Alias)?.Value : null;
                usuario.HashedPassword = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.Clave)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.Clave)?.Value : null;
                usuario.Email = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.Email)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.Email)?.Value : null;
                usuario.ActivationToken = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.ActivationToken)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioXmlDefinition.ActivationToken)?.Value : null;
            }

            return usuario;
        }

        public IEnumerable<Usuario> UsuarioParseXML(IEnumerable<Usuario> usuarios)
        {
            List<Usuario> useresParseados = new List<Usuario>();
            foreach (Usuario usuario in usuarios)
            {
                useresParseados.Add(UsuarioParseXML(usuario));
            }
            return useresParseados;
        }

        /// <summary>
        /// RefreshToken is written here, while UsuarioParseXML reads only Alias, Clave, Email and
        /// ActivationToken. The common person data and extra info follow the role fields.
        /// </summary>
        public string UsuarioGenerateXML(Usuario usuario)
        {
            if (usuario != null && usuarioXmlDefinition != null)
            {
                // Datos del rol
                XDocument payload = new XDocument();
                payload.SetXElement(usuarioXmlDefinition.Alias, usuario.Alias);
                payload.SetXElement(usuarioXmlDefinition.Email, usuario.Email);
                payload.SetXElement(usuarioXmlDefinition.Clave, usuario.HashedPassword);
                payload.SetXElement(usuarioXmlDefinition.ActivationToken, usuario.ActivationToken);
                payload.SetXElement(usuarioXmlDefinition.RefreshToken, usuario.RefreshToken);

                // Datos comunes
                AddPersonInfo(payload, usuario);
                AddExtraInfo(payload, usuario.ExtraInfo);

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region Usuario Web

        /// <summary>
        /// UsuarioWeb differs from Usuario by carrying Celular and by not writing a RefreshToken.
        /// </summary>
        public UsuarioWeb UsuarioWeb(PersonRole personRole)
        {
            if (personRole == null)
            {
                return null;
            }

            var usuarioWeb = AppConfig.Mapper.Map<PersonRole, UsuarioWeb>(personRole);
            return UsuarioWebParseXML(usuarioWeb);
        }

        public UsuarioWeb UsuarioWeb(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var usuarioWeb = AppConfig.Mapper.Map<EntityRole, UsuarioWeb>(entityRole);
            return UsuarioWebParseXML(usuarioWeb);
        }

        public IEnumerable<UsuarioWeb> UsuarioWeb(IEnumerable<PersonRole> personRoles)
        {
            List<UsuarioWeb> usuariosWeb = new List<UsuarioWeb>();
            foreach (PersonRole personRole in personRoles)
            {
                usuariosWeb.Add(UsuarioWeb(personRole));
            }
            return usuariosWeb;
        }

        public IEnumerable<UsuarioWeb> UsuarioWeb(IEnumerable<EntityRole> entityRoles)
        {
            List<UsuarioWeb> usuariosWeb = new List<UsuarioWeb>();
            foreach (EntityRole entityRole in entityRoles)
            {
                usuariosWeb.Add(UsuarioWeb(entityRole));
            }
            return usuariosWeb;
        }

        public UsuarioWeb UsuarioWebParseXML(UsuarioWeb usuarioWeb)
        {
            if (usuarioWeb?.ParseConsolidatedXml != null && usuarioWebXmlDefinition != null)
            {
                XDocument consolidatedDoc = usuarioWeb.ParseConsolidatedXml;

                // Same read rules as UsuarioParseXML: each path is queried directly, and blank
                // text becomes null.
                usuarioWeb.Alias = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Alias)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Alias)?.Value : null;
                usuarioWeb.HashedPassword = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Clave)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Clave)?.Value : null;
                usuarioWeb.Celular = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Celular)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Celular)?.Value : null;
                usuarioWeb.Email = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Email)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.Email)?.Value : null;
                usuarioWeb.ActivationToken = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.ActivationToken)?.Value) ? consolidatedDoc.XPathSelectElement(usuarioWebXmlDefinition.ActivationToken)?.Value : null;
            }

            return usuarioWeb;
        }

        public IEnumerable<UsuarioWeb> UsuarioWebParseXML(IEnumerable<UsuarioWeb> usuariosWeb)
        {
            List<UsuarioWeb> usuariosWebParseados = new List<UsuarioWeb>();
            foreach (UsuarioWeb usuarioWeb in usuariosWeb)
            {
                usuariosWebParseados.Add(UsuarioWebParseXML(usuarioWeb));
            }
            return usuariosWebParseados;
        }

        /// <summary>
        /// Returns null when either the object or its definition is missing. Otherwise it writes
        /// the five credential and contact fields, then the common data.
        /// </summary>
        public string UsuarioWebGenerateXML(UsuarioWeb usuarioWeb)
        {
            if (usuarioWeb != null && usuarioWebXmlDefinition != null)
            {
                // Datos del rol
                XDocument payload = new XDocument();
                payload.SetXElement(usuarioWebXmlDefinition.Alias, usuarioWeb.Alias);
                payload.SetXElement(usuarioWebXmlDefinition.Clave, usuarioWeb.HashedPassword);
                payload.SetXElement(usuarioWebXmlDefinition.Celular, usuarioWeb.Celular);
                payload.SetXElement(usuarioWebXmlDefinition.Email, usuarioWeb.Email);
                payload.SetXElement(usuarioWebXmlDefinition.ActivationToken, usuarioWeb.ActivationToken);

                // Datos comunes
                AddPersonInfo(payload, usuarioWeb);
                AddExtraInfo(payload, usuarioWeb.ExtraInfo);

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region Envio de correos/mensajes

        /// <summary>
        /// Static, so for Prestador it reaches the generator through the shared AppConfig.Mappers
        /// instance rather than an instance of its own.
        /// </summary>
        public static string DynamicRoleGenerateXML(DynamicRole dynamicRole)
        {
            if (dynamicRole != null)
            {
                // The Prestador role is saved as a Prestador whose Description is the surname, a
                // space, then the names. For example, "Perez" and "Ana" give "Perez Ana". That path
                // depends on the Prestador definition, and it returns null when that definition is
                // missing.
                if (dynamicRole.RoleID == (int)Roles.Prestador)
                {
                    return AppConfig.Mappers.PrestadorGenerateXML(new Prestador()
                    {
                        Description = dynamicRole.SurNames + " " + dynamicRole.Names
                    });
                }

                else
                {
                    // Other roles get a root element named after RoleDescription in upper case
                    // under the current culture, so 'Paciente' becomes 'PACIENTE', with only the
                    // common person data inside it and no ExtraInfo. A null RoleDescription throws
                    // NullReferenceException.
                    XDocument payload = new XDocument
                    (
                        new XElement(dynamicRole.RoleDescription.ToUpper())
                    );

                    // Datos comunes
                    AddPersonInfo(payload, dynamicRole);

                    return payload.ToString(SaveOptions.DisableFormatting);
                }
            }
            return null;
        }

        #endregion

        #region Candidatos

        /// <summary>
        /// No XML is parsed here. A caller that needs the role-specific values calls
        /// CandidatoParseXML on the result.
        /// </summary>
        public Candidato Candidato(PersonRole personRole)
        {
            if (personRole == null)
            {
                return null;
            }

            return AppConfig.Mapper.Map<EntityRole, Candidato>(personRole);
        }

        /// <summary>
        /// Unlike the other parsers, most values here are read without null checks. The
        /// consolidated XML must contain Documento/Tipo and Numero, the three dates, Telefonos,
        /// Matriculas, EspecialidadesAcreditadas, ColegioAgrupacion, the Prepaga value and
        /// Consultorios. A missing element throws NullReferenceException and stops the whole parse.
        /// </summary>
        public Candidato CandidatoParseXML(Candidato candidato)
        {
            if (candidato?.ParseConsolidatedXml != null && candidatoXmlDefinition != null)
            {
                XDocument consolidatedDoc = candidato.ParseConsolidatedXml;

                candidato.Names = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Nombre)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Nombre)?.Value : null;
                candidato.SurNames = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Apellido)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Apellido)?.Value : null;

                candidato.Documento = new GenericIdentifier();
                // Documento is read through fixed element names under a root named 'Candidato',
                // not through the definition, so it depends on that root name.
                candidato.Documento.Type = consolidatedDoc.Element("Candidato").Element("Documento").Element("Tipo").Value;
                candidato.Documento.Value = consolidatedDoc.Element("Candidato").Element("Documento").Element("Numero").Value;

                // Convert.ToDateTime parses with the current culture and throws FormatException on
                // text that is not a date.
                candidato.DOB = Convert.ToDateTime(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.FechaNacimiento).Value);

                candidato.Genero = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Genero)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Genero)?.Value : null;

                // Each Telefono child becomes a Generic, with Numero as Value and Tipo as
                // Description. Every child must have both elements. The parsed list replaces any
                // phones the mapper set.
                var telefonos = from t in consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Telefonos).Elements("Telefono")
                                select t;

                List<Generic> phoneList = new List<Generic>();
                foreach (XElement item in telefonos)
                {
                    Generic phone = new Generic();
                    phone.Value = item.Element("Numero").Value.ToString();
                    phone.Description = item.Element("Tipo").Value.ToString();
                    phoneList.Add(phone);

                }

                candidato.Telefonos = new List<Generic>();

                foreach (Generic g in phoneList)
                {
                    candidato.Telefonos.Add(g);
                }

                candidato.Email = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Email)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Email)?.Value : null;

                // Matriculas are read the same way as the phones: Numero goes to Value and Tipo
                // goes to Description, in document order.
                var matriculas = from m in consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Matriculas).Elements("Matricula")
                                 select m;

                List<Generic> matriculaList = new List<Generic>();
                foreach (XElement item in matriculas)
                {
                    Generic matricula = new Generic();
                    matricula.Value = item.Element("Numero").Value.ToString();
                    matricula.Description = item.Element("Tipo").Value.ToString();
                    matriculaList.Add(matricula);

                }

                candidato.Matriculas = new List<Generic>();

                foreach (Generic g in matriculaList)
                {
                    candidato.Matriculas.Add(g);
                }



                candidato.FechaTitulo = Convert.ToDateTime(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.FechaTitulo).Value);

                // Each EspecialidadAcreditada needs Entidad, FechaAcre, and an Especialidad
                // element with EntRoleID and Description. FechaAcre goes through
                // Convert.ToDateTime like the other dates.
                var espAcre = from e in consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.EspecialidadesAcreditadas).Elements("EspecialidadAcreditada")
                              select e;

                List<EspAcreditada> espList = new List<EspAcreditada>();
                foreach (XElement item in espAcre)
                {
                    EspAcreditada esp = new EspAcreditada();
                    esp.Entidad = item.Element("Entidad").Value.ToString();
                    esp.FechaAcreditacion = Convert.ToDateTime(item.Element("FechaAcre").Value.ToString());
                    esp.Especialidad = new Esp();
                    esp.Especialidad.EntRoleID = item.Element("Especialidad").Element("EntRoleID").Value.ToString();
                    esp.Especialidad.Description = item.Element("Especialidad").Element("Description").Value.ToString();
                    espList.Add(esp);

                }

                candidato.EspecialidadesAcreditadas = new List<EspAcreditada>();

                foreach (EspAcreditada g in espList)
                {
                    candidato.EspecialidadesAcreditadas.Add(g);
                }

                var espAtendidas = from t in consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.ColegioAgrupacion).Elements("EspecialidadAten")
                                   select t;

                List<Generic> espListAtendidas = new List<Generic>();
                foreach (XElement item in espAtendidas)
                {
                    Generic esp = new Generic();
                    esp.Value = item.Element("Id").Value.ToString();
                    esp.Description = item.Element("Nombre").Value.ToString();
                    espListAtendidas.Add(esp);

                }



                // ColegioAgrupacion reuses the Prepaga type. Its Description becomes null when
                // blank. Its Value goes through Convert.ToBoolean, which accepts 'True' or 'False'
                // in any case and throws on other text.
                candidato.ColegioAgrupacion = new Prepaga();
                candidato.ColegioAgrupacion.Description = !string.IsNullOrWhiteSpace(consolidatedDoc.Element("Candidato").Element("ColegioAgrupacion").Element("Description")?.Value) ? consolidatedDoc.Element("Candidato").Element("ColegioAgrupacion").Element("Description").Value : null;
                candidato.ColegioAgrupacion.Value = Convert.ToBoolean(consolidatedDoc.Element("Candidato").Element("ColegioAgrupacion").Element("Value").Value);

                candidato.Prepaga = new Prepaga();
                // The Prepaga value path is required. The description path may point at a missing
                // or blank element, which gives null.
                candidato.Prepaga.Value = Convert.ToBoolean(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.PrepagaValue).Value);
                candidato.Prepaga.Description = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.PrepagaDescription)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.PrepagaDescription).Value : null;

                // The consultorio list is rebuilt from scratch. Text fields become null when
                // missing or blank. ConsultorioParticular is found with an XPath from the
                // definition, evaluated relative to each Consultorio element, and must hold a
                // boolean.
                var consultorios = from t in consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.Consultorios).Elements("Consultorio")
                                   select t;

                candidato.Consultorio = new List<Consultorio>();
                foreach (XElement item in consultorios)
                {
                    Consultorio consul = new Consultorio();
                    consul.Barrio = !string.IsNullOrWhiteSpace(item.Element("ConsultorioBarrio")?.Value) ? item.Element("ConsultorioBarrio").Value.ToString() : null;

                    consul.DomicilioDepartamento = !string.IsNullOrWhiteSpace(item.Element("ConsultorioDomicilioDepartamento")?.Value) ? item.Element("ConsultorioDomicilioDepartamento").Value.ToString() : null;

                    consul.DomicilioNumero = !string.IsNullOrWhiteSpace(item.Element("ConsultorioDomicilioNumero")?.Value) ? item.Element("ConsultorioDomicilioNumero").Value.ToString() : null;

                    consul.DomicilioPiso = !string.IsNullOrWhiteSpace(item.Element("ConsultorioDomicilioPiso")?.Value) ? (item.Element("ConsultorioDomicilioPiso").Value.ToString()) : null;

                    consul.Direccion = !string.IsNullOrWhiteSpace(item.Element("ConsultorioDireccion")?.Value) ? item.Element("ConsultorioDireccion").Value.ToString() : null;

                    consul.Pais = !string.IsNullOrWhiteSpace(item.Element("ConsultorioPais")?.Value) ? item.Element("ConsultorioPais").Value.ToString() : null;

                    consul.Particular = Convert.ToBoolean(item.XPathSelectElement(candidatoXmlDefinition.ConsultorioParticular).Value);

                    consul.CodPos = !string.IsNullOrWhiteSpace(item.Element("ConsultorioCodPos")?.Value) ? item.Element("ConsultorioCodPos").Value.ToString() : null;
                    consul.Localidad = !string.IsNullOrWhiteSpace(item.Element("ConsultorioLocalidad")?.Value) ? item.Element("ConsultorioLocalidad").Value.ToString() : null;
                    consul.Provincia = !string.IsNullOrWhiteSpace(item.Element("ConsultorioProvincia")?.Value) ? item.Element("ConsultorioProvincia").Value.ToString() : null;

                    candidato.Consultorio.Add(consul);
                }

                // FechaResidencia is required and parsed like the other dates. SSS and the
                // referente fields are optional and become null when blank.
                candidato.FechaResidencia = Convert.ToDateTime(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.FechaResidencia).Value);
                candidato.SSS = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.SSS)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.SSS)?.Value : null;

                candidato.Referente = new Referente();
                candidato.Referente.Nombre = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.ReferenteNombre)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.ReferenteNombre)?.Value : null;
                candidato.Referente.Telefono = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.ReferenteTelefono)?.Value) ? consolidatedDoc.XPathSelectElement(candidatoXmlDefinition.ReferenteTelefono)?.Value : null;
            }

            return candidato;
        }

        /// <summary>
        /// Writes a fixed layout under a 'Candidato' root using literal paths, not the definition,
        /// although a definition must still exist for anything to be written. Dates use the
        /// sortable 's' format under invariant culture, so the text does not depend on the server
        /// culture.
        /// </summary>
        public string CandidatoGenerateXML(Candidato candidato)
        {
            if (candidato != null && candidatoXmlDefinition != null)
            {
                // Datos del rol
                XDocument payload = new XDocument();
                payload.SetXElement("/Candidato/Nombre", candidato.Names);
                payload.SetXElement("/Candidato/Apellido", candidato.SurNames);

                // doc is passed to XML.SetXElement when building repeated children. The values it
                // returns are added to new XElement containers, which are then appended to
                // payload.Root.
                var doc = new XDocument();
                payload.SetXElement("/Candidato/Documento/Numero", candidato.Documento.Value);
                payload.SetXElement("/Candidato/Documento/Tipo", candidato.Documento.Type);

                payload.SetXElement("/Candidato/Fecha_Nacimiento", candidato.DOB.ToString("s", CultureInfo.InvariantCulture));
                // Any value other than "Femenino" or "F", including null, becomes "M". This
                // overwrites the Genero property on the candidato passed in.
                candidato.Genero = candidato.Genero == "Femenino" || candidato.Genero == "F" ? "F" : "M";
                payload.SetXElement("/Candidato/Genero", candidato.Genero);

                payload.SetXElement("/Candidato/Email", candidato.Email);




                // Telefonos is iterated without a null check, so the candidato needs a list, which
                // may be empty. An empty list still writes an empty Telefonos element. Matriculas
                // and EspecialidadesAcreditadas below follow the same rule.
                var elemTelefonos = new XElement("Telefonos");
                foreach (Generic item in candidato.Telefonos)
                {
                    var elem = new XElement("Telefono");
                    elem.Add(XML.SetXElement(doc, "/Candidato/Telefonos/Telefono/Numero", item.Value));
                    elem.Add(XML.SetXElement(doc, "/Candidato/Telefonos/Telefono/Tipo", item.Description));
                    elemTelefonos.Add(elem);
                }
                payload.Root.Add(elemTelefonos);

                // Referente may be null, in which case both its fields are written as null.
                payload.SetXElement("/Candidato/Referente/Nombre", candidato.Referente != null ? candidato.Referente.Nombre : null);
                payload.SetXElement("/Candidato/Referente/Telefono", candidato.Referente != null ? candidato.Referente.Telefono : null);

                var elemMatriculas = new XElement("Matriculas");
                foreach (Generic item in candidato.Matriculas)
                {
                    var elem = new XElement("Matricula");
                    elem.Add(XML.SetXElement(doc, "/Candidato/Matriculas/Matricula/Numero", item.Value));
                    elem.Add(XML.SetXElement(doc, "/Candidato/Matriculas/Matricula/Tipo", item.Description));
                    elemMatriculas.Add(elem);
                }
                payload.Root.Add(elemMatriculas);

                payload.SetXElement("/Candidato/SSS", candidato.SSS);

                // Each EspecialidadAcreditada gets a new espAcreditadasDoc for its nested
                // Especialidad fields, while Entidad and FechaAcre go through the shared doc.
                var elemEspAcreditadas = new XElement("EspecialidadesAcreditadas");

                foreach (EspAcreditada item in candidato.EspecialidadesAcreditadas)
                {
                    var espAcreditadasDoc = new XDocument();
                    var elem = new XElement("EspecialidadAcreditada");
                    elem.Add(XML.SetXElement(doc, "/Candidato/EspecialidadesAcreditadas/EspecialidadAcreditada/Entidad", item.Entidad));
                    elem.Add(XML.SetXElement(doc, "/Candidato/EspecialidadesAcreditadas/EspecialidadAcreditada/FechaAcre", item.FechaAcreditacion.ToString("s", CultureInfo.InvariantCulture)));
                    var espElement = new XElement("Especialidad");
                    espElement.Add(XML.SetXElement(espAcreditadasDoc, "/Candidato/EspecialidadesAcreditadas/EspecialidadAcreditada/Especialidad/EntRoleID", Convert.ToString(item.Especialidad.EntRoleID)));
                    espElement.Add(XML.SetXElement(espAcreditadasDoc, "/Candidato/EspecialidadesAcreditadas/EspecialidadAcreditada/Especialidad/Description", item.Especialidad.Description));
                    elem.Add(espElement);
                    elemEspAcreditadas.Add(elem);
                }

                payload.Root.Add(elemEspAcreditadas);

                payload.SetXElement("Candidato/FechaTitulo", candidato.FechaTitulo.ToString("s", CultureInfo.InvariantCulture));

                // ColegioAgrupacion and Prepaga must be non-null. Their boolean Value is written
                // with bool.ToString, which gives 'True' or 'False', and Convert.ToBoolean accepts
                // both when parsing.
                var colegioElem = new XElement("ColegioAgrupacion");
                colegioElem.Add(XML.SetXElement(doc, "/Candidato/ColegioAgrupacion/Value", candidato.ColegioAgrupacion.Value.ToString()));
                colegioElem.Add(XML.SetXElement(doc, "/Candidato/ColegioAgrupacion/Description", candidato.ColegioAgrupacion.Description));
                payload.Root.Add(colegioElem);

                payload.SetXElement("/Candidato/Prepaga/Value", candidato.Prepaga.Value.ToString());
                payload.SetXElement("/Candidato/Prepaga/Description", candidato.Prepaga.Description);


                // The Consultorios element is added only when the list exists. A null list leaves
                // it out, while an empty list writes an empty element. A null Direccion is written
                // as 'No Aplica'.
                var consultoElem = new XElement("Consultorios");

                if (candidato.Consultorio != null)
                {
                    var consultoriosDoc = new XDocument();
                    foreach (Consultorio item in candidato.Consultorio)
                    {
                        var elem = new XElement("Consultorio");
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioParticular", item.Particular.ToString()));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioDomicilioNumero", item.DomicilioNumero));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioDomicilioPiso", item.DomicilioPiso));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioDomicilioDepartamento", item.DomicilioDepartamento));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioBarrio", item.Barrio));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioDireccion", item.Direccion != null ? item.Direccion : "No Aplica"));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioCodPos", item.CodPos));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioLocalidad", item.Localidad));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioProvincia", item.Provincia));
                        elem.Add(XML.SetXElement(consultoriosDoc, "/Candidato/Consultorios/Consultorio/ConsultorioPais", item.Pais));
                        consultoElem.Add(elem);
                    }
                    payload.Root.Add(consultoElem);
                }

                payload.SetXElement("Candidato/FechaResidencia", candidato.FechaResidencia.ToString("s", CultureInfo.InvariantCulture));
                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region Common Methods

        /// <summary>
        /// Appends the shared person fields after the role fields, so the document must already
        /// have a Root. DOB uses the sortable 's' format under invariant culture, and the sex goes
        /// into an element named SEX.
        /// </summary>
        private static void AddPersonInfo(XDocument xDoc, PersonRole personRole)
        {
            xDoc.Root.Add(new XElement("EntityID", personRole.EntityID));
            xDoc.Root.Add(new XElement("SurNames", personRole.SurNames));
            xDoc.Root.Add(new XElement("Names", personRole.Names));
            xDoc.Root.Add(new XElement("DOB", personRole.DOB.ToString("s", CultureInfo.InvariantCulture)));
            xDoc.Root.Add(new XElement("SEX", personRole.Sexo));
            xDoc.Root.Add(new XElement("RoleID", personRole.RoleID));
        }

        /// <summary>
        /// Each dictionary entry becomes a child element named by its key, and a key that is not a
        /// valid XML name makes XElement throw. A null dictionary still adds an empty ExtraInfo
        /// element, because the XElement constructor ignores null content.
        /// </summary>
        private static void AddExtraInfo(XDocument xDoc, Dictionary<string, string> extraInfo)
        {
            XElement elem = new XElement("ExtraInfo",
                            extraInfo?.Select(x => new XElement(x.Key, x.Value))
            );
            xDoc.Root.Add(elem);
        }

        #endregion

        #region Planes

        /// <summary>
        /// Plans map only from EntityRole, then read their description from the consolidated XML.
        /// </summary>
        public Plan Plan(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var plan = AppConfig.Mapper.Map<EntityRole, Plan>(entityRole);
            return PlanParseXML(plan);
        }

        public IEnumerable<Plan> Plan(IEnumerable<EntityRole> entityRoles)
        {
            List<Plan> planes = new List<Plan>();
            foreach (EntityRole entityRole in entityRoles)
            {
                planes.Add(Plan(entityRole));
            }
            return planes;
        }

        public Plan PlanParseXML(Plan plan)
        {
            if (plan?.ParseConsolidatedXml != null && planXmlDefinition != null)
            {
                XDocument consolidatedDoc = plan.ParseConsolidatedXml;

                // Only Description is read from XML, and blank text becomes null. Cobertura keeps
                // whatever the mapper assigned.
                plan.Description = !string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(planXmlDefinition.Description)?.Value) ? consolidatedDoc.XPathSelectElement(planXmlDefinition.Description)?.Value : null;
                plan.Cobertura = plan?.Cobertura;
            }
            return plan;
        }

        public IEnumerable<Plan> PlanParseXML(IEnumerable<Plan> planes)
        {
            List<Plan> planesParseadas = new List<Plan>();
            foreach (Plan plan in planes)
            {
                planesParseadas.Add(PlanParseXML(plan));
            }
            return planesParseadas;
        }

        /// <summary>
        /// Writes the description at its configured path and the organization as the EntityID of
        /// plan.Cobertura, so Cobertura must be set. A PLAN element holding the description is also
        /// appended to the root.
        /// </summary>
        public string PlanGenerateXML(Plan plan)
        {
            if (plan != null && planXmlDefinition != null)
            {

                var _doc = new XDocument();

                _doc.SetXElement(planXmlDefinition.Description, plan.Description);
                _doc.SetXElement(planXmlDefinition.Organizacion, plan.Cobertura.EntityID);

                _doc.Root.Add(new XElement("PLAN", plan.Description));

                return _doc.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region Coberturas

        /// <summary>
        /// Coverages map only from EntityRole, then have their billing and contact data filled from
        /// the consolidated XML.
        /// </summary>
        public Cobertura Cobertura(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var cobertura = AppConfig.Mapper.Map<EntityRole, Cobertura>(entityRole);
            return CoberturaParseXML(cobertura);
        }

        public IEnumerable<Cobertura> Cobertura(IEnumerable<EntityRole> entityRoles)
        {
            List<Cobertura> coberturas = new List<Cobertura>();
            foreach (EntityRole entityRole in entityRoles)
            {
                coberturas.Add(Cobertura(entityRole));
            }
            return coberturas;
        }

        /// <summary>
        /// Numeric and boolean values are parsed with TryParse, so a missing or malformed value
        /// falls back to a default instead of throwing. The one exception is
        /// CantMaxMedicamentosReceta at the end.
        /// </summary>
        public Cobertura CoberturaParseXML(Cobertura cobertura)
        {
            if (cobertura?.ParseConsolidatedXml != null && coberturaXmlDefinition != null)
            {
                XDocument consolidatedDoc = cobertura.ParseConsolidatedXml;

                cobertura.Description = !string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.Description)?.Value) ? consolidatedDoc.XPathSelectElement(coberturaXmlDefinition.Description)?.Value : null;

                int esGravado;
                // A missing or unparseable IVA condition defaults to ivaInscriptoResponsable, not
                // null. Any integer that parses is cast to EsGravado, even one with no named
                // member.
                if (int.TryParse(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.IDCondicionIVA)?.Value, out esGravado))
                {
                    cobertura.EsGravado = (EsGravado)esGravado;
                }
                else
                {
                    cobertura.EsGravado = EsGravado.ivaInscriptoResponsable; 
                }

                int tipoFacturacion;
                // Unlike the IVA condition, a missing or unparseable billing type becomes null.
                if (int.TryParse(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.IDTipoFacturacion)?.Value, out tipoFacturacion))
                {
                    cobertura.TipoFacturacion = (TipoFacturacion)tipoFacturacion;
                }
                else
                {
                    cobertura.TipoFacturacion = null;
                }

                bool usaToken;
                // bool.TryParse accepts 'true' or 'false' in any case, with surrounding
                // whitespace. Anything else, including '1', leaves the flag false. UsaPad,
                // EsCopago and TieneExcepcion below follow the same rule.
                if (bool.TryParse(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.UsaToken)?.Value, out usaToken))
                {
                    cobertura.UsaToken = usaToken;
                }
                else
                {
                    cobertura.UsaToken = false;
                }

                bool usaPad;
                if (bool.TryParse(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.UsaPad)?.Value, out usaPad))
                {
                    cobertura.UsaPad = usaPad;
                }
                else
                {
                    cobertura.UsaPad = false;
                }

                bool esCopago;
                if (bool.TryParse(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.EsCopago)?.Value, out esCopago))
                {
                    cobertura.EsCopago = esCopago;
                }
                else
                {
                    cobertura.EsCopago = false;
                }

                bool tieneExcepcion;
                if (bool.TryParse(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.TieneExcepcion)?.Value, out tieneExcepcion))
                {
                    cobertura.TieneExcepcion = tieneExcepcion;
                }
                else
                {
                    cobertura.TieneExcepcion = false;
                }

                // These text fields fall back to an empty string, not to null as in the other
                // parsers.
                cobertura.Direccion = !string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.Direccion)?.Value) ? consolidatedDoc.XPathSelectElement(coberturaXmlDefinition.Direccion)?.Value : "";
                cobertura.Cuit = !string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.Cuit)?.Value) ? consolidatedDoc.XPathSelectElement(coberturaXmlDefinition.Cuit)?.Value : "";
                cobertura.RazonSocial = !string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.RazonSocial)?.Value) ? consolidatedDoc.XPathSelectElement(coberturaXmlDefinition.RazonSocial)?.Value : "";
                cobertura.Telefono = !string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.Telefono)?.Value) ? consolidatedDoc.XPathSelectElement(coberturaXmlDefinition.Telefono)?.Value : "";
                cobertura.Provincia = !string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.Provincia)?.Value) ? consolidatedDoc.XPathSelectElement(coberturaXmlDefinition.Provincia)?.Value : "";
                // Null when blank. A non-blank value that is not an integer makes int.Parse throw
                // FormatException. Parsing uses the current culture.
                cobertura.CantMaxMedicamentosReceta = string.IsNullOrWhiteSpace(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.CantMaxMedicamentosReceta)?.Value) ? null : int.Parse(consolidatedDoc?.XPathSelectElement(coberturaXmlDefinition.CantMaxMedicamentosReceta)?.Value);
            }
            return cobertura;
        }

        public IEnumerable<Cobertura> CoberturaParseXML(IEnumerable<Cobertura> coberturas)
        {
            List<Cobertura> coberturasParseadas = new List<Cobertura>();
            foreach (Cobertura cobertura in coberturas)
            {
                coberturasParseadas.Add(CoberturaParseXML(cobertura));
            }
            return coberturasParseadas;
        }

        /// <summary>
        /// Mirrors CoberturaParseXML. Enum values are written as invariant integers, or as an empty
        /// string when unset. The medicine limit is written only when it has a value, so a blank
        /// element is never produced for it.
        /// </summary>
        public string CoberturaGenerateXML(Cobertura cobertura)
        {
            if (cobertura == null || coberturaXmlDefinition == null)
            {
                return null;
            }

            var doc = new XDocument();

            doc.SetXElement(coberturaXmlDefinition.Description, cobertura.Description);
            doc.SetXElement(coberturaXmlDefinition.IDCondicionIVA, !cobertura.EsGravado.HasValue ? "" : ((int)cobertura.EsGravado).ToString(CultureInfo.InvariantCulture));
            doc.SetXElement(coberturaXmlDefinition.Direccion, cobertura.Direccion);
            doc.SetXElement(coberturaXmlDefinition.Cuit, cobertura.Cuit);
            doc.SetXElement(coberturaXmlDefinition.RazonSocial, cobertura.RazonSocial);
            doc.SetXElement(coberturaXmlDefinition.Provincia, cobertura.Provincia);
            doc.SetXElement(coberturaXmlDefinition.Telefono, cobertura.Telefono);
            doc.SetXElement(coberturaXmlDefinition.IDTipoFacturacion, !cobertura.TipoFacturacion.HasValue ? "" : ((int)cobertura.TipoFacturacion).ToString(CultureInfo.InvariantCulture));
            if (cobertura.CantMaxMedicamentosReceta.HasValue)
            {
                doc.SetXElement(coberturaXmlDefinition.CantMaxMedicamentosReceta, cobertura.CantMaxMedicamentosReceta.Value.ToString(CultureInfo.InvariantCulture));
            }

            // These flags are written as lower-case 'true' or 'false', which bool.TryParse in
            // CoberturaParseXML reads back.
            doc.SetXElement(coberturaXmlDefinition.UsaToken, cobertura.UsaToken.ToString().ToLower());
            doc.SetXElement(coberturaXmlDefinition.UsaPad, cobertura.UsaPad.ToString().ToLower());
            doc.SetXElement(coberturaXmlDefinition.TieneExcepcion, cobertura.TieneExcepcion.ToString().ToLower());

            doc.SetXElement(coberturaXmlDefinition.UsaToken, cobertura.UsaToken.ToString(CultureInfo.InvariantCulture));

            return doc.ToString(SaveOptions.DisableFormatting);
        }

        #endregion

        #region Sedes

        /// <summary>
        /// Sedes map only from EntityRole. The address is rebuilt during parsing.
        /// </summary>
        public Sede Sede(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var sede = AppConfig.Mapper.Map<EntityRole, Sede>(entityRole);
            return SedeParseXML(sede);
        }

        public IEnumerable<Sede> Sede(IEnumerable<EntityRole> entityRoles)
        {
            List<Sede> sedes = new List<Sede>();
            foreach (EntityRole entityRole in entityRoles)
            {
                sedes.Add(Sede(entityRole));
            }
            return sedes;
        }

        public Sede SedeParseXML(Sede sede)
        {
            if (sede?.ParseConsolidatedXml != null && sedeXmlDefinition != null)
            {
                XDocument consolidatedDoc = sede.ParseConsolidatedXml;

                // Blank text becomes null. Domicilio is built from the raw ConsolidatedXml string,
                // not from the parsed document, with the section name 'SEDES'.
                sede.Description = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sedeXmlDefinition.Description)?.Value) ? consolidatedDoc.XPathSelectElement(sedeXmlDefinition.Description)?.Value : null;
                sede.RazonSocial = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sedeXmlDefinition.RazonSocial)?.Value) ? consolidatedDoc.XPathSelectElement(sedeXmlDefinition.RazonSocial)?.Value : null;
                sede.Telefono = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sedeXmlDefinition.Telefono)?.Value) ? consolidatedDoc.XPathSelectElement(sedeXmlDefinition.Telefono)?.Value : null;
                sede.Email = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sedeXmlDefinition.Email)?.Value) ? consolidatedDoc.XPathSelectElement(sedeXmlDefinition.Email)?.Value : null;
                sede.Domicilio = Domicilio.NewFromConsolidatedXml(sede.ConsolidatedXml, "SEDES");
            }

            return sede;
        }

        public IEnumerable<Sede> SedeParseXML(IEnumerable<Sede> sedes)
        {
            List<Sede> sedesParseadas = new List<Sede>();
            foreach (Sede sede in sedes)
                sedesParseadas.Add(SedeParseXML(sede));

            return sedesParseadas;
        }

        /// <summary>
        /// The four text fields are always written. Domicilio is appended to the root only when
        /// present.
        /// </summary>
        public string SedeGenerateXML(Sede sede)
        {
            if (sede != null && sedeXmlDefinition != null)
            {
                var payload = new XDocument();

                payload.SetXElement(sedeXmlDefinition.Description, sede.Description);
                payload.SetXElement(sedeXmlDefinition.RazonSocial, sede.RazonSocial);
                payload.SetXElement(sedeXmlDefinition.Telefono, sede.Telefono);
                payload.SetXElement(sedeXmlDefinition.Email, sede.Email);

                if (sede.Domicilio != null)
                {
                    payload.Root.Add(sede.Domicilio.ToXml());
                }

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region Prestadores

        /// <summary>
        /// Prestador carries only Description in its XML. DynamicRoleGenerateXML also uses the
        /// generator below for the Prestador role.
        /// </summary>
        public Prestador Prestador(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var prestador = AppConfig.Mapper.Map<EntityRole, Prestador>(entityRole);
            return PrestadorParseXML(prestador);
        }

        public IEnumerable<Prestador> Prestador(IEnumerable<EntityRole> entityRoles)
        {
            List<Prestador> prestadores = new List<Prestador>();
            foreach (EntityRole entityRole in entityRoles)
            {
                prestadores.Add(Prestador(entityRole));
            }
            return prestadores;
        }

        public Prestador PrestadorParseXML(Prestador prestador)
        {
            if (prestador?.ParseConsolidatedXml != null && prestadorXmlDefinition != null)
            {
                XDocument consolidatedDoc = prestador.ParseConsolidatedXml;

                prestador.Description = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(prestadorXmlDefinition.Description)?.Value) ? consolidatedDoc.XPathSelectElement(prestadorXmlDefinition.Description)?.Value : null;
            }

            return prestador;
        }

        public IEnumerable<Prestador> PrestadorParseXML(IEnumerable<Prestador> prestadores)
        {
            List<Prestador> prestadoresParseados = new List<Prestador>();
            foreach (Prestador prestador in prestadores)
                prestadoresParseados.Add(PrestadorParseXML(prestador));

            return prestadoresParseados;
        }

        /// <summary>
        /// A Prestador built from a DynamicRole has only Description set, and that is all this
        /// writes.
        /// </summary>
        public string PrestadorGenerateXML(Prestador prestador)
        {
            if (prestador != null && prestadorXmlDefinition != null)
            {
                var payload = new XDocument();

                payload.SetXElement(prestadorXmlDefinition.Description, prestador.Description);

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

        #region Empresas

        public Empresa Empresa(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var empresa = AppConfig.Mapper.Map<EntityRole, Empresa>(entityRole);
            return EmpresaParseXML(empresa);
        }

        public IEnumerable<Empresa> Empresa(IEnumerable<EntityRole> entityRoles)
        {
            List<Empresa> empresas = new List<Empresa>();
            foreach (EntityRole entityRole in entityRoles)
            {
                empresas.Add(Empresa(entityRole));
            }
            return empresas;
        }

        /// <summary>
        /// Extrae un valor de un documento consolidado por XPath.<br/>
        /// Devuelve null si el XPath es inválido o está vacío en lugar de lanzar excepción,
        /// para que un error en un campo no impida el mapeo de los demás campos de la empresa.
        /// </summary>
        private static string SelectValueSafe(XDocument doc, string xPath, string campo, string empresaId)
        {
            if (string.IsNullOrWhiteSpace(xPath))
            {
                Trace.WriteLine($"[EmpresaParseXML] XPath vacío para {campo} (Empresa={empresaId})");
                return null;
            }

            try
            {
                // Only XPathException is caught, so other exceptions from the query reach the
                // caller. A missing element gives null through the null-conditional chain. The
                // value is trimmed, so whitespace-only text yields an empty string.
                return doc.XPathSelectElement(xPath)?.Value?.Trim();
            }
            catch (System.Xml.XPath.XPathException ex)
            {
                Trace.WriteLine($"[EmpresaParseXML] XPath inválido para {campo}='{xPath}' (Empresa={empresaId}): {ex}");
                return null;
            }
        }

        /// <summary>
        /// Each field goes through SelectValueSafe, so a bad XPath nulls only that field and the
        /// others still map. Because values are trimmed, blank text gives an empty string here
        /// rather than the null the other parsers return.
        /// </summary>
        public Empresa EmpresaParseXML(Empresa empresa)
        {
            if (empresa?.ParseConsolidatedXml != null && empresaXmlDefinition != null)
            {
                XDocument consolidatedDoc = empresa.ParseConsolidatedXml;

                empresa.Description       = SelectValueSafe(consolidatedDoc, empresaXmlDefinition.Description,       "Description",       empresa.EntityID);
                empresa.RazonSocial       = SelectValueSafe(consolidatedDoc, empresaXmlDefinition.RazonSocial,       "RazonSocial",       empresa.EntityID);
                empresa.ConnectionString  = SelectValueSafe(consolidatedDoc, empresaXmlDefinition.ConnectionString,  "ConnectionString",  empresa.EntityID);
                empresa.BD                = SelectValueSafe(consolidatedDoc, empresaXmlDefinition.BD,                "BD",                empresa.EntityID);
                empresa.CUIT              = SelectValueSafe(consolidatedDoc, empresaXmlDefinition.CUIT,              "CUIT",              empresa.EntityID);
                // Domicilio comes from the raw ConsolidatedXml with the section name 'SEDES', the
                // same call SedeParseXML makes.
                empresa.Domicilio = Domicilio.NewFromConsolidatedXml(empresa.ConsolidatedXml, "SEDES");
            }

            return empresa;
        }

        public IEnumerable<Empresa> EmpresaParseXML(IEnumerable<Empresa> empresas)
        {
            List<Empresa> empresasParseadas = new List<Empresa>();
            foreach (Empresa empresa in empresas)
                empresasParseadas.Add(EmpresaParseXML(empresa));

            return empresasParseadas;
        }

        /// <summary>
        /// Writes the five fields read by EmpresaParseXML and appends the address to the root when
        /// one is set.
        /// </summary>
        public string EmpresaGenerateXML(Empresa empresa)
        {
            if (empresa != null && empresaXmlDefinition != null)
            {
                var payload = new XDocument();

                payload.SetXElement(empresaXmlDefinition.Description, empresa.Description);
                payload.SetXElement(empresaXmlDefinition.RazonSocial, empresa.RazonSocial);
                payload.SetXElement(empresaXmlDefinition.ConnectionString, empresa.ConnectionString);
                payload.SetXElement(empresaXmlDefinition.CUIT, empresa.CUIT);
                payload.SetXElement(empresaXmlDefinition.BD, empresa.BD);

                if (empresa.Domicilio != null)
                {
                    payload.Root.Add(empresa.Domicilio.ToXml());
                }

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion
		
		 #region SistemaExterno

        public SistemaExterno SistemaExterno(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var sistemaExterno = AppConfig.Mapper.Map<EntityRole, SistemaExterno>(entityRole);
            return SistemaExternoParseXML(sistemaExterno);
        }

        public IEnumerable<SistemaExterno> SistemaExterno(IEnumerable<EntityRole> entityRoles)
        {
            List<SistemaExterno> sistemasExternos = new List<SistemaExterno>();
            foreach (EntityRole entityRole in entityRoles)
            {
                sistemasExternos.Add(SistemaExterno(entityRole));
            }
            return sistemasExternos;
        }


        /// <summary>
        /// Reads Description, ConnectionString, SOAPURL and BD, querying each path directly. Blank
        /// text becomes null.
        /// </summary>
        public SistemaExterno SistemaExternoParseXML(SistemaExterno sistemaExterno)
        {
            if (sistemaExterno?.ParseConsolidatedXml != null && sistemaExternoXmlDefinition != null)
            {
                XDocument consolidatedDoc = sistemaExterno.ParseConsolidatedXml;

                sistemaExterno.Description = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.Description)?.Value) ? consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.Description)?.Value : null;
                sistemaExterno.ConnectionString = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.ConnectionString)?.Value) ? consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.ConnectionString)?.Value : null;
                sistemaExterno.SOAPURL = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.SOAPURL)?.Value) ? consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.SOAPURL)?.Value : null;
                sistemaExterno.BD = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.BD)?.Value) ? consolidatedDoc.XPathSelectElement(sistemaExternoXmlDefinition.BD)?.Value : null;
            }

            return sistemaExterno;
        }

        public IEnumerable<SistemaExterno> SistemaExternoParseXML(IEnumerable<SistemaExterno> sistemasExternos)
        {
            List<SistemaExterno> sistemasExternosParseados = new List<SistemaExterno>();
            foreach (SistemaExterno sistemaExterno in sistemasExternos)
                sistemasExternosParseados.Add(SistemaExternoParseXML(sistemaExterno));

            return sistemasExternosParseados;
        }

        /// <summary>
        /// Writes the same four fields at their configured paths. No common person data or extra
        /// info is added for this role.
        /// </summary>
        public string SistemaExternoGenerateXML(SistemaExterno sistemaExterno)
        {
            if (sistemaExterno != null && sistemaExternoXmlDefinition != null)
            {
                var payload = new XDocument();

                payload.SetXElement(sistemaExternoXmlDefinition.Description, sistemaExterno.Description);
                payload.SetXElement(sistemaExternoXmlDefinition.ConnectionString, sistemaExterno.ConnectionString);
                payload.SetXElement(sistemaExternoXmlDefinition.SOAPURL, sistemaExterno.SOAPURL);
                payload.SetXElement(sistemaExternoXmlDefinition.BD, sistemaExterno.BD);
                
                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }
        #endregion
        #region Especialidades

        public Especialidad Especialidad(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }

            var especialidad = AppConfig.Mapper.Map<EntityRole, Especialidad>(entityRole);
            return EspecialidadParseXML(especialidad);
        }

        public IEnumerable<Especialidad> Especialidad(IEnumerable<EntityRole> entityRoles)
        {
            List<Especialidad> especialidades = new List<Especialidad>();
            foreach (EntityRole entityRole in entityRoles)
            {
                especialidades.Add(Especialidad(entityRole));
            }
            return especialidades;
        }

        /// <summary>
        /// Only Description is read, and blank text becomes null.
        /// </summary>
        public Especialidad EspecialidadParseXML(Especialidad especialidad)
        {
            if (especialidad?.ParseConsolidatedXml != null && especialidadXmlDefinition != null)
            {
                XDocument consolidatedDoc = especialidad.ParseConsolidatedXml;

                especialidad.Description = !string.IsNullOrWhiteSpace(consolidatedDoc.XPathSelectElement(especialidadXmlDefinition.Description)?.Value) ? consolidatedDoc.XPathSelectElement(especialidadXmlDefinition.Description)?.Value : null;
            }

            return especialidad;
        }

        public IEnumerable<Especialidad> EspecialidadParseXML(IEnumerable<Especialidad> especialidades)
        {
            List<Especialidad> especialidadesParseados = new List<Especialidad>();
            foreach (Especialidad especialidad in especialidades)
            {
                especialidadesParseados.Add(EspecialidadParseXML(especialidad));
            }

            return especialidadesParseados;
        }

        /// <summary>
        /// Besides the configured Description path, a NAME element holding the same text is
        /// appended to the root.
        /// </summary>
        public string EspecialidadGenerateXML(Especialidad especialidad)
        {
            if (especialidad != null && especialidadXmlDefinition != null)
            {
                var payload = new XDocument();

                payload.SetXElement(especialidadXmlDefinition.Description, especialidad.Description);

                payload.Root.Add(new XElement("NAME", especialidad.Description));

                return payload.ToString(SaveOptions.DisableFormatting);
            }
            return null;
        }

        #endregion

    }
}
