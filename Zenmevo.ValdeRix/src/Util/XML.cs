/*
 * Adds LINQ to XML extensions. SetXElement sets, creates or removes the element at a slash path: a
 * null value deletes it, and a missing element is built by MakeXPath. MakeXPath walks the path one
 * segment at a time, reusing or adding each element and recursing on the rest.
 * WithDefaultXmlNamespace returns a rebuilt copy of an element tree in which elements without a
 * namespace get the given one.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;

namespace Zenmevo.ValdeRix.Util
{
	public static class XML
	{
        public static XElement SetXElement(this XDocument doc, string clave, string valor)
        {
            if (string.IsNullOrWhiteSpace(clave))
            {
                return null;
            }

            XElement element = doc.XPathSelectElement(clave);
            // A null value is a delete request: the element is removed if it exists, and null is
            // returned either way.
            if (valor == null)
            {
                element?.Remove();
                return null;
            }

            if (element == null)
            {
                element = MakeXPath(doc, clave);
            }

            element.Value = valor;
            return element;
        }

        static XElement MakeXPath(XDocument doc, string xpath)
        {
            return MakeXPath(doc, null, xpath);
        }

        static XElement MakeXPath(XDocument doc, XElement parent, string xpath)
        {
            // Each segment serves both as an XPath step and as a new element name, so it must be a
            // plain name. "a/b/c" on an empty document adds a, then b under a, then c under b, and
            // returns c.
            var parts = xpath.Trim('/').Split('/');
            var elementName = parts.First();
            // An empty remaining path ends the recursion and hands back the last element reached.
            if (string.IsNullOrEmpty(elementName))
                return parent;

            XElement element = null;
            if (parent == null)
            {
                element = doc.XPathSelectElement(elementName);
            }
            else
            {
                element = parent.XPathSelectElement(elementName);
            }

            if (element == null)
            {
                element = new XElement(elementName);
                if (parent == null)
                {
                    // Without a parent, the new element is added to the document itself as its
                    // root.
                    doc.Add(element);
                }
                else
                {
                    parent.Add(element);
                }
            }

            var remainingXpath = string.Join("/", parts.Skip(1).ToArray());
            return MakeXPath(doc, element, remainingXpath);
        }

        public static XElement WithDefaultXmlNamespace(
            this XElement xelem,
            XNamespace xmlns)
        {
            if (xelem == null) throw new ArgumentNullException("xelem");

            XName name;
            // Elements that already have a namespace keep it; only those with none receive xmlns.
            if (string.IsNullOrEmpty(xelem.Name.NamespaceName))
            {
                name = xmlns + xelem.Name.LocalName;
            }
            else
            {
                name = xelem.Name;
            }

            XElement result;
            // Only names and content are copied. Attributes are not; an element with child
            // elements keeps only those children, and a leaf keeps only its text value.
            if (xelem.HasElements)
            {
                result = new XElement(name,
                    xelem.Elements().Select(e => WithDefaultXmlNamespace(e, xmlns)));
            }
            else
            {
                result = new XElement(name, xelem.Value);
            }

            return result;
        }
    }
}
