/*
 * Converts an Indicacion to and from an XDocument rooted at RecetaElectronica with the shared
 * header and patient block, plus an optional Indications list built from Medicamentos. Patient
 * email and coverage fields prefer PacienteExterno values whenever they are non-null, even if
 * empty, and otherwise fall back to the patient's email and first coverage. FromXML fills an
 * existing instance and replaces Medicamentos only when the XML holds at least one indication.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.Webfeel.Models.Models
{
    public static class IndicacionExtension
    {
        public static XDocument ToXML(this Indicacion indicacion)
        {
            if (indicacion == null)
                return null;


            var MyCobertura = indicacion.Paciente.Coberturas.FirstOrDefault();

            // Stays null when there are no medications; XElement ignores null content, so no
            // Indications element is written and FromXML then leaves Medicamentos untouched.
            XElement medications = null;
            if (indicacion.Medicamentos != null && indicacion.Medicamentos.Any())
            {
                medications = new XElement("Indications");
                foreach (var med in indicacion.Medicamentos)
                {
                    // Element text is the indication text and the id attribute holds EntityID; a
                    // null EntityID leaves the attribute out, which FromXML reads back as a null
                    // EntityID.
                    XElement medNode = new XElement("Indication", med.Indications);
                    medNode.SetAttributeValue("id", med.EntityID);
                    medications.Add(medNode);
                }

            }


            XDocument xDoc = new XDocument();
            // Uses ?? rather than a blank check, so an empty PacienteExterno.Mail or ObraSocial is
            // written empty instead of falling back to the patient values. signatureStatus and
            // prescriptionID are always 0 and Fecha is the current time.
            XElement nodohijo = new XElement("RecetaElectronica",
             new XElement("signatureStatus", 0),
              new XElement("prescriptionID", 0),
               new XElement("path", indicacion.PDFPath),
                new XElement("email", indicacion.PacienteExterno?.Mail ?? indicacion.Paciente.Email),
                 new XElement("Number", indicacion.NroOrden),
                    new XElement("OrderInfo", (int)indicacion.Type),
                   new XElement("Fecha", DateTime.Now),
                    new XElement("DatosPacienteReceta",
                       new XElement("Email", indicacion.PacienteExterno?.Mail ?? indicacion.Paciente.Email),
                        new XElement("ObraSocial", indicacion.PacienteExterno?.ObraSocial ?? MyCobertura?.Financiador.Description),
                       new XElement("Plan", indicacion.PacienteExterno?.Plan ?? MyCobertura?.Plan.Description),
                       new XElement("NroAfiliado", indicacion.PacienteExterno?.NroAfiliado ?? MyCobertura?.NroAfiliado),
                         new XElement("NombreCompleto", indicacion.Paciente.FullName),
                         new XElement("NumDoc", indicacion.Paciente.Documentos.First().Value)),
                           medications
                           );

            xDoc.Add(nodohijo);
            return xDoc;
        }

        /// <summary>
        /// Requires a non-null indicacion; a null xml returns null. Strings become null when blank
        /// and Fecha null when unparsable.
        /// </summary>
        public static Indicacion FromXML(this Indicacion indicacion, XDocument xml)
        {
            if (xml == null)
                return null;

            indicacion.PDFPath = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/path")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/path")?.Value : null;
            // Email is skipped when there is no Paciente.
            if (indicacion.Paciente != null)
            {
                indicacion.Paciente.Email = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/email")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/email")?.Value : null;

            }
            indicacion.NroOrden = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/Number")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/Number")?.Value : null;
            indicacion.Fecha = DateTime.TryParse(xml.XPathSelectElement($"/RecetaElectronica/Fecha")?.Value, out DateTime fecha) ? fecha : null;

            // Takes every child element of Indications regardless of its name, in document order.
            var medications = xml.XPathSelectElement($"/RecetaElectronica/Indications")?.Elements();
            if (medications != null && medications.Any())
            {
                indicacion.Medicamentos = new List<DTO.MedicationIndication>();
                // Each child becomes a MedicationIndication with the id attribute as EntityID and
                // the element's text as Indications.
                indicacion.Medicamentos = medications.Select(m => new DTO.MedicationIndication { EntityID = m.Attribute("id")?.Value, Indications = m.Value }).ToList();
            }

            return indicacion;
        }
    }
}
