/*
 * Converts a GenericOrder to and from an XDocument rooted at RecetaElectronica, using the same
 * header and patient block as the other order types plus a DatosOrden block with Observacion,
 * Diagnostico and a list of Practica elements. In ToXML, coverage fields come from PacienteExterno
 * when its value is non-blank and from the patient's first coverage otherwise. FromXML writes into
 * the given instance and appends practices to its existing list, so entries already there are kept
 * and a second call on the same instance adds them again.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.Webfeel.Models.Models
{
    public static class GenericOrderExtension
    {
        public static XDocument ToXML(this GenericOrder genericOrder)
        {
            if (genericOrder == null)
                return null;


            var MyCobertura = genericOrder.Paciente.Coberturas.FirstOrDefault();
            // PacienteExterno may be null; the ?. reads below then give null and the coverage
            // fallback is used.
            var pacienteExterno = genericOrder.PacienteExterno ?? null;

            // The Practicas element is always written, with no children when the list is empty, so
            // FromXML finds it for any document this method produced.
            XElement nodoPracticas = new XElement("Practicas");

            //recorro el path de practicas y defino el xml
            foreach (var pr in genericOrder.Practicas)
            {
                // Each service becomes a Practica with EntityID, Code and Description as child
                // elements, in list order.
                XElement nodoPractica = new XElement("Practica",
                    new XElement("EntityID", pr.EntityID),
                    new XElement("Code", pr.Code),
                    new XElement("Description", pr.Description)
                );
                //agrego la practica
                nodoPracticas.Add(nodoPractica);
            }


            XDocument xDoc = new XDocument();
            // signatureStatus and prescriptionID are always 0, Fecha is the current time and null
            // values give empty elements. Blank or whitespace PacienteExterno values count as
            // absent: an ObraSocial of only spaces falls back to the first coverage's Financiador
            // description.
            XElement nodohijo = new XElement("RecetaElectronica",
             new XElement("signatureStatus", 0),
              new XElement("prescriptionID", 0),
               new XElement("path", genericOrder.PDFPath),
                new XElement("email", genericOrder.Paciente.Email),
                 new XElement("Number", genericOrder.NroOrden),
                    new XElement("OrderInfo", (int)genericOrder.Type),
                   new XElement("Fecha", DateTime.Now),

                    #region DATOSPACIENTE
                    new XElement("DatosPacienteReceta",
                       new XElement("Email", genericOrder.Paciente.Email),

                        //Obra Social
                        new XElement("ObraSocial", string.IsNullOrWhiteSpace(pacienteExterno?.ObraSocial) ? MyCobertura?.Financiador.Description : pacienteExterno?.ObraSocial),
                       new XElement("Plan", string.IsNullOrWhiteSpace(pacienteExterno?.Plan) ? MyCobertura?.Plan.Description : pacienteExterno?.Plan),
                       new XElement("NroAfiliado", string.IsNullOrWhiteSpace(pacienteExterno?.NroAfiliado) ? MyCobertura?.NroAfiliado : pacienteExterno?.NroAfiliado),

                         new XElement("NombreCompleto", genericOrder.Paciente.FullName),
                         new XElement("NumDoc", genericOrder.Paciente.Documentos.First().Value)
                           ),
                    #endregion
                    new XElement("DatosOrden",
                        new XElement("Observacion", genericOrder.Observacion),
                        new XElement("Diagnostico", genericOrder.Diagnostico),
                        nodoPracticas
                     )
                           );

            xDoc.Add(nodohijo);
            return xDoc;
        }

        /// <summary>
        /// Needs a non-null genericOrder with a non-null Practicas list; a null xml returns null
        /// without touching the instance. PDFPath, email and NroOrden become null when blank, while
        /// Observacion and Diagnostico are copied as-is and are null only when the element is
        /// missing.
        /// </summary>
        public static GenericOrder FromXML(this GenericOrder genericOrder, XDocument xml)
        {
            if (xml == null)
                return null;

            genericOrder.PDFPath = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/path")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/path")?.Value : null;
            // Email is ignored when there is no Paciente.
            if (genericOrder.Paciente != null)
            {
                genericOrder.Paciente.Email = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/email")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/email")?.Value : null;

            }
            genericOrder.NroOrden = !string.IsNullOrWhiteSpace(xml.XPathSelectElement($"/RecetaElectronica/Number")?.Value) ? xml.XPathSelectElement($"/RecetaElectronica/Number")?.Value : null;

            // Fecha becomes null when the root Fecha is missing or unparsable; no other date is
            // read for this order type.
            genericOrder.Fecha = DateTime.TryParse(xml.XPathSelectElement($"/RecetaElectronica/Fecha")?.Value, out DateTime fecha) ? fecha : null;

            genericOrder.Observacion = xml.XPathSelectElement($"/RecetaElectronica/DatosOrden/Observacion")?.Value;
            genericOrder.Diagnostico = xml.XPathSelectElement($"/RecetaElectronica/DatosOrden/Diagnostico")?.Value;

            XElement Practicas = xml.XPathSelectElement($"/RecetaElectronica/DatosOrden/Practicas");
            // A document without a Practicas element leaves the current list unchanged.
            if (Practicas != null)
            {
                // Only direct Practica children are read, in document order.
                foreach (var item in Practicas.XPathSelectElements("Practica"))
                {
                    // EntityID and Description become null when blank; Code is parsed as int, so a
                    // missing code or text such as A12 gives 0.
                    genericOrder.Practicas.Add
                  (
                    new Service
                    {
                        EntityID = !string.IsNullOrWhiteSpace(item.XPathSelectElement($"EntityID")?.Value) ? item.XPathSelectElement($"EntityID")?.Value : null,
                        Code = int.TryParse(item.XPathSelectElement($"Code")?.Value, out int intcode) ? intcode : 0,
                        Description = !string.IsNullOrWhiteSpace(item.XPathSelectElement($"Description")?.Value) ? item.XPathSelectElement($"Description")?.Value : null,

                    }
                  );
                }
            }


            return genericOrder;
        }
    }
}
