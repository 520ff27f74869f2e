/*
 * Converts a Derivacion to and from an XDocument rooted at RecetaElectronica. ToXML builds a
 * header (status and id fixed at 0, PDF path, email, order number, numeric order type, current
 * time), a patient block from Paciente and its first coverage, and a DatosDerivacion block.
 * FromXML reads the same paths back into an existing instance. Patient coverage, name and document
 * are written but never read back, and the root Fecha it reads is the time ToXML ran, not the
 * order's original Fecha.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.Webfeel.Models.Models
{
    public static class DerivacionExtension
    {
        /// <summary>
        /// Returns null for a null order. Otherwise it needs Paciente and at least one documento,
        /// and a first cobertura, when present, needs Financiador and Plan, or it throws.
        /// </summary>
        public static XDocument ToXML(this Derivacion derivacion)
        {
            if (derivacion == null)
                return null;


            // Only the first coverage is written. If the list is empty MyCobertura is null and the
            // coverage elements are written empty.
            var MyCobertura = derivacion.Paciente.Coberturas.FirstOrDefault();

            // Element text is the description, empty when Especialidad is null; the id attribute
            // is added only for a non-null, non-zero EntRoleID, so an id of 0 produces no
            // attribute and FromXML reads it back as 0.
            XElement nodoEspecialidad = new XElement("Especialidad", derivacion.Especialidad?.Description);
            if (derivacion.Especialidad?.EntRoleID != null && derivacion.Especialidad?.EntRoleID != 0)
                nodoEspecialidad.SetAttributeValue("id", derivacion.Especialidad?.EntRoleID);

            // Professional data comes from Agendable, not AgendableDerivado; as with Especialidad,
            // the id attribute is skipped for a null or 0 EntRoleID.
            XElement nodoProfesional = new XElement("Profesional", derivacion.Agendable?.FullName);
            if (derivacion.Agendable?.EntRoleID != null && derivacion.Agendable?.EntRoleID != 0)
                nodoProfesional.SetAttributeValue("id", derivacion.Agendable?.EntRoleID);



            XDocument xDoc = new XDocument();
            // Null contents such as a missing PDFPath, NroOrden or coverage produce empty elements
            // rather than omitted ones. Fecha is the time of serialization, and the email appears
            // both at the root and in the patient block.
            XElement nodohijo = new XElement("RecetaElectronica",
             new XElement("signatureStatus", 0),
              new XElement("prescriptionID", 0),
               new XElement("path", derivacion.PDFPath),
                new XElement("email", derivacion.Paciente.Email),
                 new XElement("Number", derivacion.NroOrden),
                    new XElement("OrderInfo", (int)derivacion.Type),
                   new XElement("Fecha", DateTime.Now),
                    new XElement("DatosPacienteReceta",
                       new XElement("Email", derivacion.Paciente.Email),
                        new XElement("ObraSocial", MyCobertura?.Financiador.Description),
                        new XElement("Plan", MyCobertura?.Plan.Description),
                       new XElement("NroAfiliado", MyCobertura?.NroAfiliado),
                         new XElement("NombreCompleto", derivacion.Paciente.FullName),
                         new XElement("NumDoc", derivacion.Paciente.Documentos.First().Value)
                           ),
                           new XElement("DatosDerivacion",
                            new XElement("Fecha", derivacion.FechaDerivacion),
                            new XElement("Vencimiento", derivacion.Vencimiento),
                            nodoEspecialidad,
                            nodoProfesional,
                            new XElement("Motivo", derivacion.Motivo),
                            new XElement("Diagnostico", derivacion.Diagnostico),
                            new XElement("Sesiones", derivacion.Sesiones)
                           )
                           );

            xDoc.Add(nodohijo);
            return xDoc;
        }

        /// <summary>
        /// Overwrites fields on the given instance and returns it, so derivacion must be non-null;
        /// a null xml returns null and leaves the instance untouched. PDFPath, email and NroOrden
        /// become null when missing or blank, while Motivo and Diagnostico keep an empty string and
        /// are null only when the element is missing.
        /// </summary>
        public static Derivacion FromXML(this Derivacion derivacion, XDocument xml)
        {
            if (xml == null)
                return null;

            derivacion.PDFPath = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/path")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/path")?.Value : null;
            // Email is dropped when there is no Paciente; no patient object is created.
            if (derivacion.Paciente != null)
            {
                derivacion.Paciente.Email = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/email")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/email")?.Value : null;

            }
            derivacion.NroOrden = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/Number")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/Number")?.Value : null;
            // When the root Fecha does not parse, Fecha becomes null and the out variable is left
            // at DateTime.MinValue, which the next line can use.
            derivacion.Fecha = DateTime.TryParse(xml.XPathSelectElement($"/RecetaElectronica/Fecha")?.Value, out DateTime fecha) ? fecha : null;
            // Falls back to the root Fecha value: an empty DatosDerivacion/Fecha with a parsable
            // root Fecha gives the root time, and if both fail FechaDerivacion is
            // DateTime.MinValue because TryParse sets its out value to the default.
            derivacion.FechaDerivacion = DateTime.TryParse(xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Fecha")?.Value, out DateTime fechaD) ? fechaD : fecha;
            derivacion.Vencimiento = DateTime.TryParse(xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Vencimiento")?.Value, out DateTime venc) ? venc : null;

            // A missing or non-numeric id attribute yields 0, the same value ToXML omits; the
            // Especialidad object is then replaced by a new one holding only Description and that
            // id.
            derivacion.EspecialidadID = int.TryParse(xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Especialidad")?.Attribute("id")?.Value, out int idEspecialidad) ? idEspecialidad : 0;
            derivacion.Especialidad = new Especialidad { Description = xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Especialidad")?.Value, EntRoleID = derivacion.EspecialidadID };

            // The professional is read back into AgendableID and Agendable; AgendableDerivado and
            // AgendableDerivadoID are left as they were. The new Agendable takes the element text
            // as both Description and SurNames.
            derivacion.AgendableID = int.TryParse(xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Profesional")?.Attribute("id")?.Value, out int idProfesional) ? idProfesional : 0;
            derivacion.Agendable = new Agendable { Description = xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Profesional")?.Value, SurNames = xml.XPathSelectElement($"RecetaElectronica/DatosDerivacion/Profesional")?.Value, EntRoleID = derivacion.AgendableID };
            derivacion.Motivo = xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Motivo")?.Value;
            derivacion.Diagnostico = xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Diagnostico")?.Value;
            // A missing or non-numeric Sesiones becomes 0.
            derivacion.Sesiones = int.TryParse(xml.XPathSelectElement($"/RecetaElectronica/DatosDerivacion/Sesiones")?.Value, out int ses) ? ses : 0;

            return derivacion;
        }
    }
}
