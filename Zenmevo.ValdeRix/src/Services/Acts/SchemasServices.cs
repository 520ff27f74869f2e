/*
 * Validates an XDocument against a schema set; with a null handler, the first error throws.
 */
using System.Xml.Linq;
using System.Xml.Schema;

namespace Zenmevo.ValdeRix.Services.Acts
{
    public static class SchemasServices
    {
        public static void ValidateXML(XDocument xml, XmlSchemaSet schemaSet)
        {
            xml.Validate(schemaSet, null);
        }
    }
}
