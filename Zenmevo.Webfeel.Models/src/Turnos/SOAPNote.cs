/*
 * Converts a clinical-history note between an object graph and an XML document rooted at ACT.
 * ToXML walks the note section by section and writes an element only for each non-null section or
 * field, so absent data leaves no element. FromXML reads the same paths back with XPath and
 * creates a section object only when its element exists. Both directions share ConvertUnit, which
 * swaps the long and short spellings of the return-time unit, so a round trip restores the
 * original text. Coded values travel as element text with their readable label in a valueText
 * attribute.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models.Turnos
{
    /// <summary>
    /// Historia clínica
    /// </summary>
    public class SOAPNote
    {
        public MotivoConsulta MOTIVO_CONSULTA { get; set; }
        public ExamenClinico ExamenClinico { get; set; }
        public Assesment ASSESMENT { get; set; }
        public SoapPlan PLAN { get; set; }
        public ProximaConsulta ProximaConsulta { get; set; }
        /// <summary>
        /// Problems and Medicaments are neither written by ToXML nor read by FromXML, so they come
        /// back null after a round trip.
        /// </summary>
        public IEnumerable<Problem> Problems { get; set; }
        public IEnumerable<Medicament> Medicaments { get; set; }
        /// <summary>
        /// Returns null for a null note. Element names are case-sensitive and must match the XPath
        /// paths in FromXML exactly (for example MOTIVO_CONSULTA_Det here against the
        /// MOTIVO_CONSULTA_DET property), so renaming one side alone stops that field from being
        /// read back.
        /// </summary>
        public static XDocument ToXML(SOAPNote soapnote)
        {
            if (soapnote is null)
                return null;

            var xdoc = new XDocument(
                new XElement("ACT"));
            // An empty TablaHCTitulo element is always written as the first child of ACT; FromXML
            // never reads it.
            xdoc.Root.Add(new XElement("TablaHCTitulo"));

            if (soapnote.MOTIVO_CONSULTA != null)
            {
                // The section element is added before its children so that
                // Root.Element("MOTIVO_CONSULTA") can find it; Element returns the first matching
                // child, and each section is added only once.
                xdoc.Root.Add(new XElement("MOTIVO_CONSULTA"));

                if (soapnote.MOTIVO_CONSULTA.MOTIVO_CONSULTA_DET != null)
                {
                    xdoc.Root.Element("MOTIVO_CONSULTA").Add(
                        new XElement("MOTIVO_CONSULTA_Det", soapnote.MOTIVO_CONSULTA.MOTIVO_CONSULTA_DET));
                }
            }

            if (soapnote.ExamenClinico != null)
            {
                xdoc.Root.Add(new XElement("ExamenClinico"));

                // Each measurement is written as its raw string. Only null skips the element: an
                // empty string still produces an empty element, which FromXML reads back as an
                // empty string.
                if (soapnote.ExamenClinico.Peso != null)
                {
                    xdoc.Root.Element("ExamenClinico").Add(
                        new XElement("Peso", soapnote.ExamenClinico.Peso));
                }

                if (soapnote.ExamenClinico.Talla != null)
                {
                    xdoc.Root.Element("ExamenClinico").Add(
                        new XElement("Talla", soapnote.ExamenClinico.Talla));
                }

                if (soapnote.ExamenClinico.BMI != null)
                {
                    xdoc.Root.Element("ExamenClinico").Add(
                        new XElement("BMI", soapnote.ExamenClinico.BMI));
                }

                if (soapnote.ExamenClinico.Pulso != null)
                {
                    xdoc.Root.Element("ExamenClinico").Add(
                        new XElement("Pulso", soapnote.ExamenClinico.Pulso));
                }

                if (soapnote.ExamenClinico.FC != null)
                {
                    xdoc.Root.Element("ExamenClinico").Add(
                        new XElement("FC", soapnote.ExamenClinico.FC));
                }

                if (soapnote.ExamenClinico.Presion != null)
                {
                    // Presion is written as a container even when all three of its fields are
                    // null, so FromXML recreates an empty Presion object rather than leaving it
                    // null.
                    xdoc.Root.Element("ExamenClinico").Add(new XElement("Presion"));

                    if (soapnote.ExamenClinico.Presion.Sistolica != null)
                    {
                        xdoc.Root.Element("ExamenClinico").Element("Presion").Add(
                            new XElement("Sistolica", soapnote.ExamenClinico.Presion.Sistolica));
                    }

                    if (soapnote.ExamenClinico.Presion.Diastolica != null)
                    {
                        xdoc.Root.Element("ExamenClinico").Element("Presion").Add(
                            new XElement("Diastolica", soapnote.ExamenClinico.Presion.Diastolica));
                    }

                    if (soapnote.ExamenClinico.Presion.Presion_Posicion != null)
                    {
                        // The coded value becomes the element text and its readable label the
                        // valueText attribute; SetAttributeValue with a null label adds no
                        // attribute, and FromXML then reads valueText as null.
                        XElement presionPosicion =
                            new XElement("Presion_Posicion",
                                soapnote.ExamenClinico.Presion.Presion_Posicion.value);
                        presionPosicion.SetAttributeValue("valueText", soapnote.ExamenClinico.Presion.Presion_Posicion.valueText);
                        xdoc.Root.Element("ExamenClinico").Element("Presion").Add(presionPosicion);
                    }
                }

                if (soapnote.ExamenClinico.ExamenClinico_Det != null)
                {
                    xdoc.Root.Element("ExamenClinico").Add(
                        new XElement("ExamenClinico_Det", soapnote.ExamenClinico.ExamenClinico_Det));
                }

                if (soapnote.ExamenClinico.EstudiosAnteriores != null)
                {
                    xdoc.Root.Element("ExamenClinico").Add(
                        new XElement("EstudiosAnteriores"));

                    if (soapnote.ExamenClinico.EstudiosAnteriores.EstudiosAnteriores_Det != null)
                    {
                        xdoc.Root.Element("ExamenClinico").Element("EstudiosAnteriores").Add(
                            new XElement("EstudiosAnteriores_Det", soapnote.ExamenClinico.EstudiosAnteriores.EstudiosAnteriores_Det));
                    }
                }
            }

            if (soapnote.ASSESMENT != null)
            {
                xdoc.Root.Add(new XElement("ASSESMENT"));

                if (soapnote.ASSESMENT.AssesmentObs != null)
                {
                    xdoc.Root.Element("ASSESMENT").Add(
                        new XElement("AssesmentObs", soapnote.ASSESMENT.AssesmentObs));
                }
            }

            if (soapnote.PLAN != null)
            {
                xdoc.Root.Add(new XElement("PLAN"));

                if (soapnote.PLAN.PlanObs != null)
                {
                    xdoc.Root.Element("PLAN").Add(
                        new XElement("PlanObs", soapnote.PLAN.PlanObs));
                }

                if (soapnote.PLAN.EstudiosSolicitados != null)
                {
                    xdoc.Root.Element("PLAN").Add(
                        new XElement("EstudiosSolicitados", soapnote.PLAN.EstudiosSolicitados));
                }
            }

            if (soapnote.ProximaConsulta != null)
            {
                xdoc.Root.Add(new XElement("ProximaConsulta"));

                if (soapnote.ProximaConsulta.ProximaConsulta_Numero != null)
                {
                    XElement consulta_numero =
                        new XElement("ProximaConsulta_Numero",
                            soapnote.ProximaConsulta.ProximaConsulta_Numero.value);
                    consulta_numero.SetAttributeValue("valueText", soapnote.ProximaConsulta.ProximaConsulta_Numero.valueText);
                    xdoc.Root.Element("ProximaConsulta").Add(consulta_numero);
                }

                if (soapnote.ProximaConsulta.Retorno_Unidad != null)
                {
                    // ConvertUnit swaps the unit spelling on the way out: a stored "Días" is
                    // written as "D", and a stored "D" would be written as "Días". FromXML applies
                    // the same swap, so either form survives a round trip unchanged.
                    XElement retorno_unidad =
                        new XElement("Retorno_Unidad",
                            ConvertUnit(soapnote.ProximaConsulta.Retorno_Unidad.value));
                    retorno_unidad.SetAttributeValue("valueText", soapnote.ProximaConsulta.Retorno_Unidad.valueText);
                    xdoc.Root.Element("ProximaConsulta").Add(retorno_unidad);
                }
            }

            return xdoc;
        }

        /// <summary>
        /// Maps each of the three long unit names to its one-letter code and each code back to its
        /// long name, so one function serves both directions; any other value, including null, is
        /// returned unchanged.
        /// </summary>
        static string ConvertUnit(string value)
        {
            switch (value)
            {
                case "Días":
                    return "D";
                case "Meses":
                    return "M";
                case "Años":
                    return "A";
                case "D":
                    return "Días";
                case "M":
                    return "Meses";
                case "A":
                    return "Años";
                default:
                    return value;
            }
        }

        /// <summary>
        /// Returns null for a null document or one whose root is not ACT. The XDocument is loaded
        /// into an XmlDocument so fields can be found by XPath paths that mirror the element names
        /// ToXML writes.
        /// </summary>
        public static SOAPNote FromXML(XDocument xDocument)
        {
            if (xDocument is null)
                return null;

            SOAPNote soapNote = new SOAPNote();

            XmlDocument xdocument = new XmlDocument();
            // CreateReader streams the existing tree into the XmlDocument, leaving the input
            // XDocument as it was.
            xdocument.Load(xDocument.CreateReader());

            // XPath "ACT" is evaluated against the document node, so it matches only when ACT is
            // the root element.
            if (xdocument.SelectSingleNode("ACT") is null)
                return null;

            if (xdocument.SelectSingleNode("ACT/MOTIVO_CONSULTA") is object)
            {
                // A section object is created whenever its element exists, even with no children,
                // which keeps an empty section distinct from a missing one.
                soapNote.MOTIVO_CONSULTA = new MotivoConsulta();

                if (xdocument.SelectSingleNode("ACT/MOTIVO_CONSULTA/MOTIVO_CONSULTA_Det") is object)
                {
                    // InnerText joins all text beneath the node; for an empty element it gives an
                    // empty string, not null.
                    soapNote.MOTIVO_CONSULTA.MOTIVO_CONSULTA_DET = xdocument.SelectSingleNode("ACT/MOTIVO_CONSULTA/MOTIVO_CONSULTA_Det")?.InnerText;
                }
            }

            if (xdocument.SelectSingleNode("ACT/ExamenClinico") is object)
            {
                soapNote.ExamenClinico = new ExamenClinico();

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/Peso") is object)
                {
                    soapNote.ExamenClinico.Peso = xdocument.SelectSingleNode("ACT/ExamenClinico/Peso")?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/Talla") is object)
                {
                    soapNote.ExamenClinico.Talla = xdocument.SelectSingleNode("ACT/ExamenClinico/Talla")?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/BMI") is object)
                {
                    soapNote.ExamenClinico.BMI = xdocument.SelectSingleNode("ACT/ExamenClinico/BMI")?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/Pulso") is object)
                {
                    soapNote.ExamenClinico.Pulso = xdocument.SelectSingleNode("ACT/ExamenClinico/Pulso")?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/FC") is object)
                {
                    soapNote.ExamenClinico.FC = xdocument.SelectSingleNode("ACT/ExamenClinico/FC")?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/Presion") is object)
                {
                    soapNote.ExamenClinico.Presion = new Presion();

                    if (xdocument.SelectSingleNode("ACT/ExamenClinico/Presion/Sistolica") is object)
                    {
                        soapNote.ExamenClinico.Presion.Sistolica = xdocument.SelectSingleNode("ACT/ExamenClinico/Presion/Sistolica")?.InnerText;
                    }

                    if (xdocument.SelectSingleNode("ACT/ExamenClinico/Presion/Diastolica") is object)
                    {
                        soapNote.ExamenClinico.Presion.Diastolica = xdocument.SelectSingleNode("ACT/ExamenClinico/Presion/Diastolica")?.InnerText;
                    }

                    if (xdocument.SelectSingleNode("ACT/ExamenClinico/Presion/Presion_Posicion") is object)
                    {
                        soapNote.ExamenClinico.Presion.Presion_Posicion = new AttributedValue();

                        soapNote.ExamenClinico.Presion.Presion_Posicion.value = xdocument.SelectSingleNode("ACT/ExamenClinico/Presion/Presion_Posicion")?.InnerText;
                        // The attribute indexer returns null when the element has no valueText
                        // attribute, and ?. then leaves valueText null.
                        soapNote.ExamenClinico.Presion.Presion_Posicion.valueText = xdocument.SelectSingleNode("ACT/ExamenClinico/Presion/Presion_Posicion")?.Attributes["valueText"]?.InnerText;
                    }
                }

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/ExamenClinico_Det") is object)
                {
                    soapNote.ExamenClinico.ExamenClinico_Det = xdocument.SelectSingleNode("ACT/ExamenClinico/ExamenClinico_Det")?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/ExamenClinico/EstudiosAnteriores") is object)
                {
                    soapNote.ExamenClinico.EstudiosAnteriores = new EstudiosAnteriores();

                    if (xdocument.SelectSingleNode("ACT/ExamenClinico/EstudiosAnteriores/EstudiosAnteriores_Det") is object)
                    {
                        soapNote.ExamenClinico.EstudiosAnteriores.EstudiosAnteriores_Det = xdocument.SelectSingleNode("ACT/ExamenClinico/EstudiosAnteriores/EstudiosAnteriores_Det")?.InnerText;
                    }
                }
            }

            if (xdocument.SelectSingleNode("ACT/ASSESMENT") is object)
            {
                soapNote.ASSESMENT = new Assesment();

                if (xdocument.SelectSingleNode("ACT/ASSESMENT/AssesmentObs") is object)
                {
                    soapNote.ASSESMENT.AssesmentObs = xdocument.SelectSingleNode("ACT/ASSESMENT/AssesmentObs")?.InnerText;
                }
            }

            if (xdocument.SelectSingleNode("ACT/PLAN") is object)
            {
                soapNote.PLAN = new SoapPlan();

                if (xdocument.SelectSingleNode("ACT/PLAN/PlanObs") is object)
                {
                    soapNote.PLAN.PlanObs = xdocument.SelectSingleNode("ACT/PLAN/PlanObs")?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/PLAN/EstudiosSolicitados") is object)
                {
                    soapNote.PLAN.EstudiosSolicitados = xdocument.SelectSingleNode("ACT/PLAN/EstudiosSolicitados")?.InnerText;
                }
            }

            if (xdocument.SelectSingleNode("ACT/ProximaConsulta") is object)
            {
                soapNote.ProximaConsulta = new ProximaConsulta();

                if (xdocument.SelectSingleNode("ACT/ProximaConsulta/ProximaConsulta_Numero") is object)
                {
                    soapNote.ProximaConsulta.ProximaConsulta_Numero = new AttributedValue();

                    soapNote.ProximaConsulta.ProximaConsulta_Numero.value = xdocument.SelectSingleNode("ACT/ProximaConsulta/ProximaConsulta_Numero")?.InnerText;
                    soapNote.ProximaConsulta.ProximaConsulta_Numero.valueText = xdocument.SelectSingleNode("ACT/ProximaConsulta/ProximaConsulta_Numero")?.Attributes["valueText"]?.InnerText;
                }

                if (xdocument.SelectSingleNode("ACT/ProximaConsulta/Retorno_Unidad") is object)
                {
                    soapNote.ProximaConsulta.Retorno_Unidad = new AttributedValue();

                    // The short code stored in the XML is turned back into the long name, for
                    // example "M" becomes "Meses"; an empty element gives an empty string, which
                    // ConvertUnit returns unchanged.
                    soapNote.ProximaConsulta.Retorno_Unidad.value = ConvertUnit(xdocument.SelectSingleNode("ACT/ProximaConsulta/Retorno_Unidad")?.InnerText);
                    soapNote.ProximaConsulta.Retorno_Unidad.valueText = xdocument.SelectSingleNode("ACT/ProximaConsulta/Retorno_Unidad")?.Attributes["valueText"]?.InnerText;
                }
            }

            return soapNote;
        }
    }

    /// <summary>
    /// Obsoleto, fue reemplazado por ActVisorHeader
    /// </summary>
    [Obsolete("Fue reemplazado por ActVisorHeader")]
    public class SOAPNoteHeader : DTO.ActDTO
    {
        public string Profesional { get; set; }
    }

    public class Assesment
    {
        public string AssesmentObs { get; set; }
    }

    /// <summary>
    /// Measurements are kept as strings and are neither parsed nor checked here; BMI is stored as
    /// given, not computed from Peso and Talla.
    /// </summary>
    public class ExamenClinico
    {
        public string Peso { get; set; }
        public string Talla { get; set; }
        public string BMI { get; set; }
        public string Pulso { get; set; }
        public string FC { get; set; }
        public Presion Presion { get; set; }
        public string ExamenClinico_Det { get; set; }
        public EstudiosAnteriores EstudiosAnteriores { get; set; }
    }

    public class EstudiosAnteriores
    {
        public string EstudiosAnteriores_Det { get; set; }
    }

    public class Presion
    {
        public string Sistolica { get; set; }
        public string Diastolica { get; set; }
        public AttributedValue Presion_Posicion { get; set; }
    }

    /// <summary>
    /// Pairs a value with its display text; in the XML the value is the element text and valueText
    /// is an attribute of that same element.
    /// </summary>
    public class AttributedValue
    {
        public string value { get; set; }
        public string valueText { get; set; }
    }

    public class MotivoConsulta
    {
        public string MOTIVO_CONSULTA_DET { get; set; }
    }

    public class SoapPlan
    {
        public string PlanObs { get; set; }
        public string EstudiosSolicitados { get; set; }
    }

    /// <summary>
    /// Both fields are AttributedValue; only Retorno_Unidad passes through ConvertUnit when written
    /// or read.
    /// </summary>
    public class ProximaConsulta
    {
        public AttributedValue ProximaConsulta_Numero { get; set; }
        public AttributedValue Retorno_Unidad { get; set; }
    }
    public class UpdateObservacionesRequest{
        public string Observaciones { get; set; }
    }
}
