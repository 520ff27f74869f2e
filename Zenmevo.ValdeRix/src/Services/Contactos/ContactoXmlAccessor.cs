/*
 * Reads and writes values in an XDocument through slash-separated element paths, and a read path
 * may end in @attribute. A path may start with the root's name, which is skipped. Reads return an
 * empty string when any step is missing, and writes create missing elements. Only plain name
 * segments are accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Zenmevo.ValdeRix.Services.Contactos
{
    internal sealed class ContactoXmlAccessor
    {
        /// <summary>
        /// Only the first segment of the configured path is kept; later segments are ignored.
        /// </summary>
        private readonly string _rootName;

        public ContactoXmlAccessor(string rootPath)
        {
            _rootName = Segments(rootPath).FirstOrDefault() ?? throw new ArgumentException("Root XML inválido.");
        }

        public XDocument CreateDocument()
        {
            return new XDocument(new XElement(_rootName));
        }

        public string Get(XElement root, string path)
        {
            if (root == null || string.IsNullOrWhiteSpace(path))
                return string.Empty;

            var segments = Segments(path).ToArray();
            var last = segments.LastOrDefault();
            var attribute = last != null && last.StartsWith("@", StringComparison.Ordinal) ? last.Substring(1) : null;
            if (attribute != null)
                segments = segments.Take(segments.Length - 1).ToArray();

            var element = Navigate(root, segments, false);
            if (element == null)
                return string.Empty;

            if (attribute == null)
                return element.Value;

            return element.Attributes().FirstOrDefault(a => a.Name.LocalName == attribute)?.Value ?? string.Empty;
        }

        /// <summary>
        /// With omitEmpty, blank values leave the document untouched; null otherwise becomes "".
        /// Setting Value replaces all children of the target with text.
        /// </summary>
        public void Set(XElement root, string path, string value, bool omitEmpty = false)
        {
            if (omitEmpty && string.IsNullOrWhiteSpace(value))
                return;

            var segments = Segments(path).ToArray();
            if (segments.LastOrDefault()?.StartsWith("@", StringComparison.Ordinal) ?? false)
                throw new ArgumentException("No se escriben atributos derivados.", nameof(path));

            Navigate(root, segments, true).Value = value ?? string.Empty;
        }

        private XElement Navigate(XElement root, IEnumerable<string> path, bool create)
        {
            var parts = path.ToArray();
            // A leading segment equal to the root's name is skipped, so "R/X" and "X" reach the
            // same element under root R.
            var index = parts.Length > 0 && parts[0] == root.Name.LocalName ? 1 : 0;
            var current = root;
            for (; index < parts.Length; index++)
            {
                var name = parts[index];
                var next = current.Elements().FirstOrDefault(e => e.Name.LocalName == name);
                if (next == null && create)
                {
                    next = new XElement(name);
                    current.Add(next);
                }

                if (next == null)
                    return null;

                current = next;
            }

            return current;
        }

        /// <summary>
        /// Empty segments from leading or doubled slashes are dropped, so "/A//B" yields A and B. A
        /// path made only of slashes yields nothing, and the constructor then throws.
        /// </summary>
        private static IEnumerable<string> Segments(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("El path XML es obligatorio.", nameof(path));

            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Any(part => part.Contains("[") || part.Contains("*") || part.Contains(":")))
                throw new ArgumentException("Sólo se admiten paths XML simples y absolutos.", nameof(path));

            return parts;
        }
    }
}
