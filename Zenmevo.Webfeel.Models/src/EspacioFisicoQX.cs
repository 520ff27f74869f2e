/*
 * Dynamic entity role for surgical rooms, holding an Espacio value beside the inherited
 * Description. GenerateConsolidatedXml writes both to an ESPACIOFISICOQX document, and
 * FromEntityRole reads them back from the same element paths, so the two must keep matching names.
 */
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    using AutoMapper;

    using System.Xml.Linq;
    using System.Xml.XPath;

    /// <summary>
    /// Roles Dinamicos de tipo EspacioFisicoQX (Quirofanos)
    /// </summary>
    public class EspacioFisicoQX : EntityRole
    {
        /// <summary>
        /// Built once per type from a single EntityRole-to-EspacioFisicoQX map and shared by every
        /// FromEntityRole call.
        /// </summary>
        private static IMapper mapper = new MapperConfiguration(
        cfg => { cfg.CreateMap<EntityRole, EspacioFisicoQX>(); })
            .CreateMapper();

        public EspacioFisicoQX() : base(Enums.Roles.EspacioFisicoQX)
        {
        }

        public string Espacio { get; set; }


        public string GenerateConsolidatedXml()
        {
            // A null Espacio or Description yields an empty element; reading it back gives "",
            // which FromEntityRole turns into null.
            var xml = new XElement("ESPACIOFISICOQX",
                new XElement("ESPACIO", this.Espacio),
                new XElement("DENOMINACION", this.Description)
                );

            return xml.ToString();
        }

        /// <summary>
        /// Null input returns null. Otherwise properties are copied by the mapper, then gaps are
        /// filled from the parsed consolidated XML.
        /// </summary>
        public static IEntityRole FromEntityRole(EntityRole entityRole)
        {
            if (entityRole == null)
            {
                return null;
            }
            EspacioFisicoQX espacioFisicoQX = mapper.Map<EntityRole, EspacioFisicoQX>(entityRole);
            //Los campos propios de EspacioFisicoQX que esten por fuera del propio entityRole, estan en el xml consolidado
            if (entityRole.ParseConsolidatedXml != null)
            {
                XDocument xDoc = entityRole.ParseConsolidatedXml;
                // XML only fills a value that is still null after mapping; a whitespace-only
                // element also leaves it null. Example: Espacio null and ESPACIO "Q2" gives "Q2".
                espacioFisicoQX.Espacio = espacioFisicoQX.Espacio ?? (!string.IsNullOrWhiteSpace(xDoc.XPathSelectElement("/ESPACIOFISICOQX/ESPACIO")?.Value) ? xDoc.XPathSelectElement("/ESPACIOFISICOQX/ESPACIO")?.Value : null);
                espacioFisicoQX.Description = espacioFisicoQX.Description ?? (!string.IsNullOrWhiteSpace(xDoc.XPathSelectElement("/ESPACIOFISICOQX/DENOMINACION")?.Value) ? xDoc.XPathSelectElement("/ESPACIOFISICOQX/DENOMINACION")?.Value : null);
            }
            return espacioFisicoQX;
        }
    }
}
