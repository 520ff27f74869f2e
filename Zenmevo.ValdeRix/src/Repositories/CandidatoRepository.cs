/*
 * Wraps CandidatoIO for looking up, creating and updating candidates on the connection and
 * transaction of the given DBContext, and turns a candidate's personal data into XML carried by a
 * new Act. Create and Update fill in a missing EntityID with an upper-case GUID before handing the
 * candidate to CandidatoIO. GetActDatosPersonales builds the Act from the configured candidate act
 * type and the Postulacion mood, stamps it with local time, and attaches the XML from
 * DatosPersonalesGetXDocument along with a schema file name. The static XML builder reads nothing
 * but the candidate passed in.
 */
using System;
using System.Globalization;
using System.Xml.Linq;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using Zenmevo.ValdeRix.Util;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;
using Models = Zenmevo.Webfeel.Models;

namespace Zenmevo.ValdeRix.Repositories
{
    public class CandidatoRepository : ServiceWithDbContext
    {
        /// <summary>
        /// Built from the context's connection and transaction, so every read and write here joins
        /// whatever transaction the caller has open.
        /// </summary>
        private readonly CandidatoIO candidatoIO;

        public CandidatoRepository(Services.DBContext dBContext) : base(dBContext)
        {
            candidatoIO = new CandidatoIO(dBContext.Connection, dBContext.Transaction);
        }

        /// <summary>
        /// TipoDoc is optional and is passed to CandidatoIO as given, including null.
        /// </summary>
        public Candidato Search(string NroDoc, Roles RoleID, string TipoDoc = null)
        {
            return candidatoIO.Search(NroDoc, RoleID, TipoDoc);
        }

        public Candidato Create(Candidato candidato, string user = null)
        {
            // An existing EntityID is kept; only a null one is replaced, and the new GUID is
            // upper-cased with the invariant culture so its hex letters a–f come out as A–F on any
            // machine.
            candidato.EntityID = candidato.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
            return candidatoIO.Create(candidato, user);
        }

        public Candidato Update(Candidato candidato, Candidato candidatoFind, string SystemID = null)
        {
            candidato.EntityID = candidato.EntityID ?? Guid.NewGuid().ToString().ToUpper(CultureInfo.InvariantCulture);
            // The third argument sent to CandidatoIO is the configured application name, not the
            // SystemID parameter.
            return candidatoIO.Update(candidato, candidatoFind, AppConfig.Instance.AppName);
        }

        public Models.Act GetActDatosPersonales(Candidato candidato)
        {
            var act = Act.NewAct(AppConfig.Instance.ActTypeIdCandidato, Act.ActMoodType.Postulacion);
            // DateTime.Now is local server time, not UTC.
            act.ActDateFrom = DateTime.Now;
            act.XMLData = DatosPersonalesGetXDocument(candidato);
            act.XSDPath = "OferentesMedicos.xsd";

            return act;
        }

        /// <summary>
        /// Builds a document rooted at Candidato and appends sections in a fixed order: Matriculas,
        /// FechaTitulo, EspecialidadesAcreditadas, ColegioAgrupacion, Prepaga, Consultorios,
        /// Referente, SSS and FechaResidencia. List sections are left out when their list is empty,
        /// and ColegioAgrupacion is left out when it is null.
        /// </summary>
        public static XDocument DatosPersonalesGetXDocument(Candidato candidato)
        {
            if (candidato == null) throw new ArgumentNullException(nameof(candidato));

            XDocument doc = new XDocument(new XElement("Candidato"));
            // Empty scratch document passed to XML.SetXElement when building list items; what
            // SetXElement returns is added to the elements built here, and those elements are then
            // attached to doc.
            var xmlDoc = new XDocument();

            
            // Count is read with no null check, so Matriculas must not be null or a
            // NullReferenceException is thrown.
            if (candidato.Matriculas.Count >= 1)
            {
                var matElement = new XElement("Matriculas");
                foreach (Generic mat in candidato.Matriculas)
                {
                    XElement matricula = new XElement("Matricula");
                    matricula.Add(XML.SetXElement(xmlDoc, "/" + "Candidato" + "/" + "Matriculas" + "/" + "Matricula" + "/" + "Numero", mat.Value.ToString()));
                    matricula.Add(XML.SetXElement(xmlDoc, "/" + "Candidato" + "/" + "Matriculas" + "/" + "Matricula" + "/" + "Tipo", mat.Description));
                    matElement.Add(matricula);
                }
                doc.Root.Add(matElement);
            }
            
            // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss string, and the invariant
            // culture keeps it the same on every server. The return value is discarded, so this
            // value reaches the output only through what SetXElement does with doc and the full
            // path.
            XML.SetXElement(doc, "/" + "Candidato" + "/" + "FechaTitulo", candidato.FechaTitulo.ToString("s", CultureInfo.InvariantCulture)); 
        
            
            if (candidato.EspecialidadesAcreditadas.Count >= 1)
            {
                var espAcreditadasElement = new XElement("EspecialidadesAcreditadas");
                foreach (EspAcreditada esp in candidato.EspecialidadesAcreditadas)
                {
                    var espAcreditadaElement = new XElement("EspecialidadAcreditada");                    
                    espAcreditadaElement.Add(XML.SetXElement(xmlDoc, "/" + "Candidato" + "/" + "EspecialidadesAcreditadas" + "/" + "EspecialidadAcreditada" + "/" + "Entidad", esp.Entidad));
                    espAcreditadaElement.Add(XML.SetXElement(xmlDoc, "/" + "Candidato" + "/" + "EspecialidadesAcreditadas" + "/" + "EspecialidadAcreditada" + "/" + "FechaAcre", esp.FechaAcreditacion.ToString("s", CultureInfo.InvariantCulture)));

                    // Each specialty gets its own fresh scratch document for its nested
                    // Especialidad element.
                    XDocument espXMLDocument = new XDocument();
					XElement especialidadXMLDocument = new XElement("Especialidad");
                    // Especialidad is dereferenced with no check, so every accredited specialty
                    // must have one.
                    especialidadXMLDocument.Add(XML.SetXElement(espXMLDocument, "/" + "Candidato" + "/" + "EspecialidadesAcreditadas" + "/" + "EspecialidadAcreditada" + "/" + "Especialidad" + "/" + "EntRoleID", Convert.ToString(esp.Especialidad.EntRoleID)));
                    especialidadXMLDocument.Add(XML.SetXElement(espXMLDocument, "/" + "Candidato" + "/" + "EspecialidadesAcreditadas" + "/" + "EspecialidadAcreditada" + "/" + "Especialidad" + "/" + "Description", esp.Especialidad.Description));
					espAcreditadaElement.Add(especialidadXMLDocument);

					espAcreditadasElement.Add(espAcreditadaElement);
                }
                doc.Root.Add(espAcreditadasElement);
            }            

            
            if (candidato.ColegioAgrupacion != null)
            {
                // The section nests an inner ColegioAgrupacion element inside the outer one, and
                // the inner element holds Value and Description.
                XElement colegioAgrupacionElement = new XElement("ColegioAgrupacion");
                XElement colElement = new XElement("ColegioAgrupacion");
                colElement.Add(XML.SetXElement(xmlDoc, "/" + "Candidato" + "/" + "ColegioAgrupacion" + "/" + "Value", candidato.ColegioAgrupacion.Value.ToString()));
                colElement.Add(XML.SetXElement(xmlDoc, "/" + "Candidato" + "/" + "ColegioAgrupacion" + "/" + "Description", candidato.ColegioAgrupacion.Description));
                colegioAgrupacionElement.Add(colElement);
                doc.Root.Add(colegioAgrupacionElement);
            }
            // Unlike ColegioAgrupacion, Prepaga is dereferenced with no null check, so a candidate
            // without one throws here.
            XML.SetXElement(doc, "/" + "Candidato" + "/" + "PrepagaValue", candidato.Prepaga.Value.ToString());
            XML.SetXElement(doc, "/" + "Candidato" + "/" + "PrepagaDescription", candidato.Prepaga.Description);
            
            
            if (candidato.Consultorio.Count > 0)
            {
                // One scratch document is shared by all consultorios in the loop.
                var consultorioXMLDoc = new XDocument();
                var consultoriosElement = new XElement("Consultorios");
                foreach (Consultorio consultorio in candidato.Consultorio)
                {

                    var consultorioElement = new XElement("Consultorio");
                
                    if (candidato.Consultorio != null)
                    {
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioParticular", consultorio.Particular.ToString()));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioDomicilioNumero", consultorio.DomicilioNumero));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioDomicilioPiso", consultorio.DomicilioPiso));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioDomicilioDepartamento", consultorio.DomicilioDepartamento));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioBarrio", consultorio.Barrio));
                        // A null Direccion is written as "No Aplica"; the other address fields are
                        // passed exactly as they are.
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioDireccion", consultorio.Direccion != null ? consultorio.Direccion : "No Aplica"));  
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioCodPos", consultorio.CodPos));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioLocalidad", consultorio.Localidad));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioProvincia", consultorio.Provincia));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioPais", consultorio.Pais));
                    }
                    else 
                    {
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioCodPos", consultorio.CodPos));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioLocalidad", consultorio.Localidad));
                        consultorioElement.Add(XML.SetXElement(consultorioXMLDoc, "/" + "Candidato" + "/" + "Consultorio" + "/" + "ConsultorioProvincia", consultorio.Provincia));      
                    }
                    consultoriosElement.Add(consultorioElement);
                }
                doc.Root.Add(consultoriosElement);
            }
            
            // Referente is written only when both the object and its Nombre are non-null.
            if (candidato.Referente != null && candidato.Referente.Nombre != null)
            {
                XML.SetXElement(doc, "/" + "Candidato" + "/" + "Referente" + "/" + "Nombre", candidato.Referente.Nombre.ToString());
                XML.SetXElement(doc, "/" + "Candidato" + "/" + "Referente" + "/" + "Telefono", candidato.Referente.Telefono.ToString());
            }

            XML.SetXElement(doc, "/" + "Candidato" + "/" + "SSS", candidato.SSS);
            XML.SetXElement(doc, "Candidato" + "/" + "FechaResidencia", candidato.FechaResidencia.ToString("s", CultureInfo.InvariantCulture));

            return doc;
        }
    }
}
