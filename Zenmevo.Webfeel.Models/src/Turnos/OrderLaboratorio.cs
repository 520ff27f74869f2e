/*
 * Defines the laboratory order, which carries a list of Analisis practices, and maps it to and
 * from an XML document whose root is RecetaElectronica. ToXML takes patient and first-coverage
 * data from Paciente and nests the practices under DatosOrden/Practicas. FromXML reads those paths
 * back into an existing instance and returns that same instance. The two directions differ:
 * signatureStatus, prescriptionID, OrderInfo and the patient block are written but not read, and
 * the email is restored only when Paciente is already set.
 */
using Zenmevo.Webfeel.Models.Turnos.Orders;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class OrderLaboratorio : Order
    {
        public List<Analisis> Practicas { get; set; }
        /// <summary>
        /// Starts Practicas empty so ToXML can iterate it and FromXML can add to it without a null
        /// check.
        /// </summary>
        public OrderLaboratorio()
        {
            Type = Enums.OrderType.OrderLaboratorio;
            Practicas = new List<Analisis>();
        }
    }
    public static class OrderLaboratorioExtension
    {
        /// <summary>
        /// Requires Paciente and at least one Documentos entry; a first Coberturas entry, when
        /// present, needs Financiador and Plan. Otherwise this throws.
        /// </summary>
        public static XDocument ToXML(this OrderLaboratorio genericOrder)
        {
            // A null order yields null, not an empty document.
            if (genericOrder == null) return null;

            // Only the first coverage is written; with no coverage the coverage elements are
            // written empty.
            var cobertura = genericOrder.Paciente.Coberturas.FirstOrDefault();
            XElement practicas = new XElement("Practicas");

            // Each practice becomes a Practica element; a null field turns into an empty element,
            // which FromXML reads back as null.
            foreach (var practica in genericOrder.Practicas)
            {
                XElement practica_XML = new XElement("Practica", new XElement("EntityID", practica.EntityID), new XElement("Code", practica.Code), new XElement("Description", practica.Description));
                practicas.Add(practica_XML);
            }

            XDocument xmlDocument = new XDocument();
            // signatureStatus and prescriptionID are always written as 0, OrderInfo holds the
            // numeric enum value, and Fecha is the current time rather than the order's Fecha.
            XElement recetaXML = new XElement("RecetaElectronica",
                                new XElement("signatureStatus", 0),
                                new XElement("prescriptionID", 0),
                                new XElement("path", genericOrder.PDFPath),
                                new XElement("email", genericOrder.Paciente.Email),
                                new XElement("Number", genericOrder.NroOrden),
                                new XElement("OrderInfo", (int)genericOrder.Type),
                                new XElement("Fecha", DateTime.Now),
                                new XElement("DatosPacienteReceta", new XElement("Email", genericOrder.Paciente.Email), new XElement("ObraSocial", cobertura?.Financiador.Description), new XElement("Plan", cobertura?.Plan.Description), new XElement("NroAfiliado", cobertura?.NroAfiliado), new XElement("NombreCompleto", genericOrder.Paciente.FullName), new XElement("NumDoc", genericOrder.Paciente.Documentos.First().Value)),
                                new XElement("DatosOrden", new XElement("Observacion", genericOrder.Observacion), new XElement("Diagnostico", genericOrder.Diagnostico), practicas));
            xmlDocument.Add(recetaXML);
            return xmlDocument;
        }
        public static OrderLaboratorio FromXML(this OrderLaboratorio genericOrder, XDocument xml)
        {
            if (xml is null) 
                return null;

            // A missing element or blank text becomes null for PDFPath, email, NroOrden and the
            // practice strings; Observacion and Diagnostico keep empty text as it is.
            genericOrder.PDFPath = string.IsNullOrWhiteSpace(xml.XPathSelectElement("/RecetaElectronica/path")?.Value) ? null : xml.XPathSelectElement("/RecetaElectronica/path")?.Value;
            if (genericOrder.Paciente != null)
                genericOrder.Paciente.Email = string.IsNullOrWhiteSpace(xml.XPathSelectElement("/RecetaElectronica/email")?.Value) ? null : xml.XPathSelectElement("/RecetaElectronica/email")?.Value;
            
            genericOrder.NroOrden = string.IsNullOrWhiteSpace(xml.XPathSelectElement("/RecetaElectronica/Number")?.Value) ? null : xml.XPathSelectElement("/RecetaElectronica/Number")?.Value;
            // A missing or unparseable Fecha sets null instead of keeping the previous value.
            genericOrder.Fecha = DateTime.TryParse(xml.XPathSelectElement("/RecetaElectronica/Fecha")?.Value, out var fecha) ? fecha : null;
            genericOrder.Observacion = xml.XPathSelectElement($"/RecetaElectronica/DatosOrden/Observacion")?.Value;
            genericOrder.Diagnostico = xml.XPathSelectElement($"/RecetaElectronica/DatosOrden/Diagnostico")?.Value;
            var practicasXML = xml.XPathSelectElement("/RecetaElectronica/DatosOrden/Practicas");
            if(practicasXML != null)
            {
                // Parsed practices are appended to whatever Practicas already holds; a Code that
                // is missing or not an integer becomes 0, e.g. "12a" gives 0.
                foreach (var practicaXML in practicasXML.XPathSelectElements("Practica"))
                {
                    genericOrder.Practicas.Add(new Analisis
                    {
                        EntityID = string.IsNullOrWhiteSpace(practicaXML.XPathSelectElement("EntityID")?.Value) ? null : practicaXML.XPathSelectElement("EntityID")?.Value,
                        Code = int.TryParse(practicaXML.XPathSelectElement("Code")?.Value, out var code) ? code : 0,
                        Description = string.IsNullOrWhiteSpace(practicaXML.XPathSelectElement("Description")?.Value) ? null : practicaXML.XPathSelectElement("Description")?.Value
                    });
                }
            }
            
            return genericOrder;
        }
    }
}
