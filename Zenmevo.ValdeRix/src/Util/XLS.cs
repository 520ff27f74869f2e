/*
 * Turns a sequence of items into text by serializing it to JSON, converting that to XML and
 * running an XSL stylesheet from an embedded resource over it. RenameElement swaps the document's
 * first element for one named root, moving its children and attributes across, before the
 * transform runs.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Xsl;

namespace Zenmevo.ValdeRix.Util
{
	public class XLS
	{
		public string Generar<T>(IEnumerable<T> items)
		{
			string htmlResult = null;

			EmbeddedResources Resources = new EmbeddedResources();
			string XslContent = Resources.GetEmbededdResource("Util.excel.xsl");

			XslCompiledTransform xslt = new XslCompiledTransform();

			StringReader reader = new StringReader(XslContent);

			XmlReader readerXsl = XmlReader.Create(reader);
			xslt.Load(readerXsl);

			var obj = new { items = items };
			// Newtonsoft turns each array element into an inner items element under an outer items
			// root, and that outer element is the one renamed to root.
			XmlDocument xml = JsonConvert.DeserializeXmlNode(JsonConvert.SerializeObject(obj), "items");
			RenameElement(xml.FirstChild as XmlElement, "root");

			using (var ms = new MemoryStream())
			{
				using (var writer = XmlWriter.Create(ms))
				{
					xslt.Transform(xml, null, writer);
				}

				// The writer's using block has already ended, so its output has been flushed to
				// ms; Position goes back to 0 so reading starts at the beginning.
				using (var reader2 = new StreamReader(ms))
				{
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
				// AppendChild moves each node out of e, so FirstChild changes on each pass until e
				// is empty.
				newElem.AppendChild(e.FirstChild);
			}

			XmlAttributeCollection attribs = e.Attributes;
			while (attribs.Count > 0)
			{
				newElem.Attributes.Append(attribs[0]);
			}

			e.ParentNode.ReplaceChild(newElem, e);

			return newElem;
		}
	}
}
