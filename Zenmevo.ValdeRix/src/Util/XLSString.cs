/*
 * Renders a sequence of items as text through the excelString stylesheet, which is loaded from
 * embedded resources. The items are serialized to JSON and converted to XML under an items root,
 * which RenameElement replaces with a root element before the transform. The result is read back
 * from an in-memory stream.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Zenmevo.ValdeRix.Util
{
	public class XLSString
    {
        public string Generar<T>(IEnumerable<T> items)
        {
            string htmlResult = null;

            EmbeddedResources Resources = new EmbeddedResources();
            string XslContent = Resources.GetEmbededdResource("Util.excelString.xsl");

            XslCompiledTransform xslt = new XslCompiledTransform();

            StringReader reader = new StringReader(XslContent);

            XmlReader readerXsl = XmlReader.Create(reader);
            xslt.Load(readerXsl);

            var obj = new { items = items };
            XmlDocument xml = JsonConvert.DeserializeXmlNode(JsonConvert.SerializeObject(obj), "items");
            // The stylesheet sees root as the document element, with one items child per sequence
            // entry.
            RenameElement(xml.FirstChild as XmlElement, "root");

            using (var ms = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(ms))
                {
                    // The null argument means no XSLT parameters are passed to the stylesheet.
                    xslt.Transform(xml, null, writer);
                }

                using (var reader2 = new StreamReader(ms))
                {
                    // The writer was disposed above, so ms holds the complete output; rewinding
                    // lets ReadToEnd return all of it.
                    ms.Position = 0;
                    htmlResult = reader2.ReadToEnd();
                }
            }

            return htmlResult;
        }

        private static XmlElement RenameElement(XmlElement e, string newName)
        {
            XmlElement newElem = e.OwnerDocument.CreateElement(newName);
            while (e.HasChildNodes)
            {
                // Each AppendChild takes the node out of e, so the loop ends once every child has
                // moved.
                newElem.AppendChild(e.FirstChild);
            }

            XmlAttributeCollection attribs = e.Attributes;
            // The loop relies on each Append taking the attribute off e, so that Count drops to
            // zero.
            while (attribs.Count > 0)
            {
                newElem.Attributes.Append(attribs[0]);
            }

            e.ParentNode.ReplaceChild(newElem, e);

            return newElem;
        }
    }
}
