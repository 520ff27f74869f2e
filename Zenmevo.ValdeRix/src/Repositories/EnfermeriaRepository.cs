/*
 * Stores patient medication controls (ControlMedicacion) and nursing controls (ControlEnfermeria)
 * as Act records whose XMLData holds the control serialized with XmlSerializer. Reads fetch a
 * patient's acts for a date range from EnfermeriaIO and deserialize each one back into a control.
 * Inserts serialize the control, wrap it in a new Act linked to the patient by one Participation,
 * and save it through ActRepository; updates reserialize into an existing Act. Both control types
 * follow the same steps, each with its own ActTypes value.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenmevo.Webfeel.Models;
using System.Xml;
using System.Xml.XPath;
using System.Xml.Linq;
using Zenmevo.Webfeel.Models.General;
using Zenmevo.ValdeRix.Services;
using Zenmevo.Webfeel.IO;
using System.Xml.Serialization;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.ValdeRix.Repositories
{
    public class EnfermeriaRepository : ServiceWithDbContext
    {
        private readonly EnfermeriaIO enfermeriaIO;
        private readonly ActRepository actRepository;
        
        public EnfermeriaRepository(DBContext dBContext) : base(dBContext)
        {
            enfermeriaIO = new EnfermeriaIO(dBContext.Connection, dBContext.Transaction);
            // ActRepository is built on the same DBContext as this repository.
            actRepository = new ActRepository(_dbContext);
        }
        
        /// <summary>
        /// Obtiene controles de medicación de un paciente
        /// </summary>
        public IEnumerable<ControlMedicacion> GetControlMedicacion(int PacEntRoleID, DateTime desde, DateTime hasta)
        {
            var controles = new List<ControlMedicacion>();
            IEnumerable<Act> ctrlMed = enfermeriaIO.GetControlMedicacion(PacEntRoleID, desde, hasta);
            // Both a null from EnfermeriaIO and an empty set of controls return null. Callers must
            // test for null rather than for an empty sequence.
            if (ctrlMed == null)
            {
                return null;
            }
            // One serializer is reused for all rows. An XMLData whose root does not match
            // ControlMedicacion makes Deserialize throw InvalidOperationException, which aborts
            // the whole call.
            var formatter = new XmlSerializer(typeof(ControlMedicacion));
            foreach (var item in ctrlMed)
            {
                var control = (ControlMedicacion)formatter.Deserialize(item.XMLData.CreateReader());
                controles.Add(control);
            }
            if (!controles.Any())
            {
                return null;
            }
            else
            {
                return controles;
            }
        }

        public IEnumerable<Act> GetActoControlMedicacion(int PacEntRoleID, DateTime fecha)
        {
            // Passes fecha as both bounds of the range; what that range covers is decided by
            // EnfermeriaIO.
            return enfermeriaIO.GetControlMedicacion(PacEntRoleID, fecha, fecha);
        }

        public void InsertControlMedicacion(int PacEntRoleID, ControlMedicacion controlMedicacion)
        {
            //Generar XDocument
            var formatter = new XmlSerializer(typeof(ControlMedicacion));
            var namespaces = new XmlSerializerNamespaces();
            // Maps the empty prefix to this namespace so the control is written with it as the
            // default namespace, in place of the serializer's usual xsi and xsd prefixes.
            namespaces.Add("", "urn:hl7-org:v2xml");
            StringWriter writer = new StringWriter();
            // Omits the XML declaration and indents the output before it is parsed into the
            // XDocument stored in XMLData.
            var xmlWriter = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true
            });
            formatter.Serialize(xmlWriter, controlMedicacion, namespaces);
            var xml = XDocument.Parse(writer.ToString());
            //Creación del acto y protocolo
            string actID = Guid.NewGuid().ToString();
            // ActDateFrom, CreationDT and LastUpdateDT each call DateTime.Now separately, so they
            // can differ by a few ticks. The Participation reuses the new ActID and sets
            // ParticipationType to the same ActTypes value as ActTypeID.
            var act = new Act
            {
                ActID = actID,
                ActDateFrom = DateTime.Now,
                ActMood = Act.ActMoodType.Fact,
                ActTypeID = (int)ActTypes.ControlMedicacion,
                XSDPath = "Default.xsd",
                CreationDT = DateTime.Now,
                LastUpdateDT = DateTime.Now,
                XMLData = xml,
                Participation = new List<Participation>
                {
                    new Participation { EntRoleID = PacEntRoleID, ActID = actID, ParticipationType = (int)ActTypes.ControlMedicacion }
                }
            };
            // Nothing is returned, so the generated ActID is reachable only through the saved act.
            actRepository.Insert(act);
        }
        
        public void UpdateControlMedicacion(ControlMedicacion controlMedicacion, Act acto)
        {
            //Generar XDocument
            var formatter = new XmlSerializer(typeof(ControlMedicacion));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "urn:hl7-org:v2xml");
            StringWriter writer = new StringWriter();
            var xmlWriter = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true
            });
            formatter.Serialize(xmlWriter, controlMedicacion, namespaces);
            // Only XMLData is replaced. The act's other fields, including LastUpdateDT, go to
            // Update as the caller left them.
            acto.XMLData = XDocument.Parse(writer.ToString());
            actRepository.Update(acto);
        }

        /// <summary>
        /// Obtiene controles de enfermería de un paciente
        /// </summary>
        public IEnumerable<ControlEnfermeria> GetControlEnfermeria(int PacEntRoleID, DateTime desde, DateTime hasta)
        {
            var controles = new List<ControlEnfermeria>();
            IEnumerable<Act> ctrlEnf = enfermeriaIO.GetControlEnfermeria(PacEntRoleID, desde, hasta);
            if (ctrlEnf == null)
            {
                return null;
            }
            var formatter = new XmlSerializer(typeof(ControlEnfermeria));
            foreach (var item in ctrlEnf)
            {
                var control = (ControlEnfermeria)formatter.Deserialize(item.XMLData.CreateReader());
                controles.Add(control);
            }
            // Follows the same null-for-empty rule as GetControlMedicacion.
            if (!controles.Any())
            {
                return null;
            }
            else
            {
                return controles;
            }
        }

        public IEnumerable<Act> GetActoControlEnfermeria(int PacEntRoleID, DateTime desde, DateTime hasta)
        {
            // Returns the raw acts, which a caller can pass to UpdateControlEnfermeria together
            // with the changed control.
            return enfermeriaIO.GetControlEnfermeria(PacEntRoleID, desde, hasta);
        }

        public void InsertControlEnfermeria(int PacEntRoleID, ControlEnfermeria controlEnfermeria)
        {
            //Generar XDocument
            var formatter = new XmlSerializer(typeof(ControlEnfermeria));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "urn:hl7-org:v2xml");
            StringWriter writer = new StringWriter();
            var xmlWriter = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true
            });
            formatter.Serialize(xmlWriter, controlEnfermeria, namespaces);
            var xml = XDocument.Parse(writer.ToString());
            //Creación del acto y protocolo
            string actID = Guid.NewGuid().ToString();
            // Built like the medication act, but with ActTypes.ControlEnfermeria for both
            // ActTypeID and ParticipationType.
            var act = new Act
            {
                ActID = actID,
                ActDateFrom = DateTime.Now,
                ActMood = Act.ActMoodType.Fact,
                ActTypeID = (int)ActTypes.ControlEnfermeria,
                XSDPath = "Default.xsd",
                CreationDT = DateTime.Now,
                LastUpdateDT = DateTime.Now,
                XMLData = xml,
                Participation = new List<Participation>
                {
                    new Participation { EntRoleID = PacEntRoleID, ActID = actID, ParticipationType = (int)ActTypes.ControlEnfermeria }
                }
            };
            actRepository.Insert(act);
        }

        public void UpdateControlEnfermeria(ControlEnfermeria controlMedicacion, Act acto)
        {
            //Generar XDocument
            var formatter = new XmlSerializer(typeof(ControlEnfermeria));
            var namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "urn:hl7-org:v2xml");
            StringWriter writer = new StringWriter();
            var xmlWriter = System.Xml.XmlWriter.Create(writer, new System.Xml.XmlWriterSettings
            {
                OmitXmlDeclaration = true,
                Indent = true
            });
            formatter.Serialize(xmlWriter, controlMedicacion, namespaces);
            // As in UpdateControlMedicacion, only XMLData changes before the act is saved.
            acto.XMLData = XDocument.Parse(writer.ToString());
            actRepository.Update(acto);
        }
    }
}
