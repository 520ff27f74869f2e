/*
 * Holds a postal address as five strings and converts it to display text, to a `Domicilio` XML
 * element and back. `ToXml` and `NewFromConsolidatedXml` use the same element names, so one reads
 * what the other writes. `Equals` and `GetHashCode` compare all five fields, which lets addresses
 * be deduplicated in sets and dictionaries.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Zenmevo.Webfeel.Models
{
    public class Domicilio : IEquatable<Domicilio>
    {
        public string Direccion { get; set; }
        public string CodPos { get; set; }
        public string Localidad { get; set; }
        public string Provincia { get; set; }
        public string Pais { get; set; }

        /// <summary>
        /// Returns an empty string whenever `Direccion` is blank, even if the other parts are set.
        /// Example: `Direccion` "Calle 1", `CodPos` "1000", `Localidad` "Centro" gives "Calle 1,
        /// (1000), Centro."
        /// </summary>
        public string FullDescription
        {
            get
            {
                var d = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(Direccion))
                {
                    d.Append(Direccion);
                    if (!string.IsNullOrWhiteSpace(CodPos))
                        d.Append(", (" + CodPos + ")");
                    if (!string.IsNullOrWhiteSpace(Localidad))
                        d.Append(", " + Localidad);
                    if (!string.IsNullOrWhiteSpace(Provincia))
                        d.Append(", " + Provincia);
                    if (!string.IsNullOrWhiteSpace(Pais))
                        d.Append(", " + Pais);
                    d.Append(".");
                }
                return d.ToString();
            }
        }

        /// <summary>
        /// `Nro` is always written empty because `Direccion` holds the whole street line. A null
        /// property becomes an empty element, so reading it back yields "" rather than null, and
        /// the two objects are then no longer `Equals`.
        /// </summary>
        public XElement ToXml()
        {
            return new XElement("Domicilio",
                new XElement("Calle", Direccion),
                new XElement("Nro", string.Empty),
                new XElement("CP", CodPos),
                new XElement("Local", Localidad),
                new XElement("Prov", Provincia),
                new XElement("Pais", Pais));
        }


        /// <summary>
        /// Returns null for blank input, when the root element is not named `origin`, or when the
        /// root has no `Domicilio` child. Malformed XML makes `XDocument.Parse` throw. `Calle` and
        /// `Nro` are joined by a space and trimmed: "Calle 1" with an empty `Nro` gives "Calle 1",
        /// and with both elements missing `Direccion` becomes "".
        /// </summary>
        public static Domicilio NewFromConsolidatedXml(string ConsolidatedXml, string origin = "SEDES")
        {
            if(!string.IsNullOrWhiteSpace(ConsolidatedXml))
            {
                var d = new Domicilio();
                XElement e = XDocument.Parse(ConsolidatedXml)?.Element(origin)?.Element("Domicilio");
                if(e != null)
                {
                    d.Direccion = (e.Element("Calle")?.Value + " " + e.Element("Nro")?.Value).Trim();
                    d.CodPos = e.Element("CP")?.Value;
                    d.Localidad = e.Element("Local")?.Value;
                    d.Provincia = e.Element("Prov")?.Value;
                    d.Pais = e.Element("Pais")?.Value;
                    return d;
                }
            }
            return null;
        }

        /// <summary>
        /// Hashes the same five fields that `Equals` compares, so equal addresses hash alike. A
        /// null field contributes 0. Changing a field after the object is stored in a hash set or
        /// dictionary leaves it under its old hash.
        /// </summary>
        public override int GetHashCode()
        {
            var hashCode = -1565150412;
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Direccion);
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(CodPos);
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Localidad);
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Provincia);
            hashCode = hashCode * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(Pais);
            return hashCode;
        }

        /// <summary>
        /// Uses ordinal, case-sensitive string equality, so null and "" count as different.
        /// </summary>
        public bool Equals(Domicilio other)
        {
            if (other == null)
                return false;
            return this.Direccion == other.Direccion &&
                this.CodPos == other.CodPos &&
                this.Localidad == other.Localidad &&
                this.Provincia == other.Provincia &&
                this.Pais == other.Pais;
        }

        public override bool Equals(Object obj)
        {
            var d = obj as Domicilio;
            return d != null && this.Equals(d);
        }

        /// <summary>
        /// Unlike `FullDescription`, this does not require `Direccion`, puts no comma before the
        /// postal code and adds no final period. With `Direccion` null and only `Localidad`
        /// "Centro", the result is ", Centro".
        /// </summary>
        public override string ToString()
        {
            return (Direccion
                + (!string.IsNullOrWhiteSpace(CodPos) ? " (" + CodPos + ")" : string.Empty)
                + (!string.IsNullOrWhiteSpace(Localidad) ? ", " + Localidad : string.Empty)
                + (!string.IsNullOrWhiteSpace(Provincia) ? ", " + Provincia : string.Empty)
                + (!string.IsNullOrWhiteSpace(Pais) ? ", " + Pais : string.Empty)).Trim();
        }
    }
}
