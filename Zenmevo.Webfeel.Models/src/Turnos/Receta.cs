/*
 * Defines the electronic prescription order and maps it to and from an XML document with a
 * RecetaElectronica root. ToXML builds the patient block from PacienteExterno wherever it supplies
 * a value, falling back to Paciente and its first coverage, then appends one Medication element
 * per MedicationIndication. FromXML reads path, email, number, date and medications back into the
 * given instance and returns it; the patient block and OrderInfo are written but not read.
 */
using System.Xml.Linq;
using System.Xml.XPath;
using Zenmevo.Webfeel.Models.DTO;
using Zenmevo.Webfeel.Models.Turnos;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Zenmevo.Webfeel.Models.Turnos
{
    public class Receta : Order
    {
        public Receta()
        {
            Type = Enums.OrderType.Receta;
        }
        /// <summary>
        /// Newtonsoft.Json leaves this out of JSON, and the XML mapping below does not include it
        /// either.
        /// </summary>
        [JsonIgnore]
        public string Barcode64 { get; set; }
        [JsonIgnore]
        public bool TieneDuplicado { get; set; }
    }
    public static class RecetaExtension
    {

        //este metodo se llama cuando creas una nueva receta electronica

        public static XDocument ToXML(this Receta receta)
        {
            // Requires Paciente with FullName and at least one Documentos entry; coverage is
            // optional.
            if (receta == null) return null;

            // Null when the patient has no coverage; then coverage fields that PacienteExterno
            // leaves null are written empty.
            var cobertura = receta.Paciente.Coberturas.FirstOrDefault();
            // Stays null when there are no medications; LINQ to XML skips null content, so the
            // Medications element is then left out entirely.
            XElement medications = null;

            if (receta.Medicamentos != null && receta.Medicamentos.Any())
            {
                medications = new XElement("Medications");
                foreach (var medicamento in receta.Medicamentos)
                {
                    XElement medicamento_XML = new XElement("Medication",
                        new XElement("TradeName", medicamento.TradeName),
                        new XElement("GenericName", medicamento.GenericName),
                        new XElement("Quantity", medicamento.Quantity),
                        new XElement("ProlongedTreatment", medicamento.ProlongedTreatment),
                        new XElement("Indications", medicamento.Indications)
                    );
                    // A null EntityID adds no attribute, and FromXML then reads the id back as
                    // null.
                    medicamento_XML.SetAttributeValue("id", medicamento.EntityID);
                    medications.Add(medicamento_XML);
                }
            }

            XDocument xmlDocument = new XDocument();
            // For email, ObraSocial, Plan and NroAfiliado a non-null PacienteExterno value wins,
            // and the coverage side is evaluated only otherwise, so a coverage lacking Financiador
            // or Plan is not dereferenced when PacienteExterno supplies those. NombreCompleto and
            // NumDoc always come from Paciente, and Fecha is the current time.
            XElement recetaXML = new XElement("RecetaElectronica",
                                new XElement("signatureStatus", 0),
                                new XElement("prescriptionID", 0),
                                new XElement("path", receta.PDFPath),
                                new XElement("email", receta.PacienteExterno?.Mail ?? receta.Paciente.Email),
                                new XElement("Number", receta.NroOrden),
                                new XElement("OrderInfo", (int)receta.Type),
                                new XElement("Fecha", DateTime.Now),
                                new XElement("DatosPacienteReceta", new XElement("Email", receta.PacienteExterno?.Mail ?? receta.Paciente.Email), new XElement("ObraSocial", receta.PacienteExterno?.ObraSocial ?? cobertura?.Financiador.Description), new XElement("Plan", receta.PacienteExterno?.Plan ?? cobertura?.Plan.Description), new XElement("NroAfiliado", receta.PacienteExterno?.NroAfiliado ?? cobertura?.NroAfiliado), new XElement("NombreCompleto", receta.Paciente.FullName), new XElement("NumDoc", receta.Paciente.Documentos.First().Value)),
                                medications);
            xmlDocument.Add(recetaXML);
            return xmlDocument;
        }

        //Este metodo es cuando recuperamos una receta electronica
        public static Receta FromXML(this Receta receta, XDocument xml)
        {
            if (xml == null)
                return null;

            receta.PDFPath = string.IsNullOrWhiteSpace(xml.XPathSelectElement("/RecetaElectronica/path")?.Value) ? null : xml.XPathSelectElement("/RecetaElectronica/path")?.Value;
            if (receta.Paciente != null)
                receta.Paciente.Email = string.IsNullOrWhiteSpace(xml.XPathSelectElement("/RecetaElectronica/email")?.Value) ? null : xml.XPathSelectElement("/RecetaElectronica/email")?.Value;

            receta.NroOrden = string.IsNullOrWhiteSpace(xml.XPathSelectElement("/RecetaElectronica/Number")?.Value) ? null : xml.XPathSelectElement("/RecetaElectronica/Number")?.Value;
            // A missing or unparseable Fecha sets null instead of keeping the previous value.
            receta.Fecha = DateTime.TryParse(xml.XPathSelectElement("/RecetaElectronica/Fecha")?.Value, out var fecha) ? fecha : null;

            // Elements() takes every child of Medications whatever its name; a missing Medications
            // element or one without children leaves Medicamentos as it was.
            var medicamentos = xml.XPathSelectElement("/RecetaElectronica/Medications")?.Elements();
            if (medicamentos != null && medicamentos.Any())
            {
                receta.Medicamentos = new List<MedicationIndication>();
                // Quantity falls back to 0 on missing or non-integer text; ProlongedTreatment is
                // true only for text bool.TryParse reads as true, such as "true" or "True".
                receta.Medicamentos = medicamentos.Select(m => new MedicationIndication
                {
                    EntityID = m.Attribute("id")?.Value,
                    TradeName = string.IsNullOrWhiteSpace(m.XPathSelectElement("TradeName")?.Value) ? null : m.XPathSelectElement("TradeName")?.Value,
                    GenericName = string.IsNullOrWhiteSpace(m.XPathSelectElement("GenericName")?.Value) ? null : m.XPathSelectElement("GenericName")?.Value,
                    Quantity = int.TryParse(m.XPathSelectElement("Quantity")?.Value, out var quantity) ? quantity : 0,
                    ProlongedTreatment = bool.TryParse(m.XPathSelectElement("ProlongedTreatment")?.Value, out var prolonged) && prolonged,
                    Indications = string.IsNullOrWhiteSpace(m.XPathSelectElement("Indications")?.Value) ? null : m.XPathSelectElement("Indications")?.Value
                }).ToList();
            }

            return receta;
        }
    }
}
