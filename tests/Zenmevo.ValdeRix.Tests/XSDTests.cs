/*
 * Reads a small inline XSD with XmlSchema.Read and walks its root element into a SchemaTreeItem
 * tree, then checks the minimum and maximum occurrences given to each child element.
 */
using System.Xml.Schema;
using Zenmevo.ValdeRix.Services.Schemas;
using Zenmevo.Webfeel.Models.Schemas;

namespace Zenmevo.ValdeRix.Tests
{
    public class XSDTests
    {
        // An element that states no minOccurs is required, as XSD has it; minOccurs="0" makes it
        // optional.
        [Fact]
        public void The_schema_tree_takes_the_xsd_default_cardinality()
        {
            const string xsd = @"<xs:schema xmlns:xs=""http://www.w3.org/2001/XMLSchema"">
  <xs:element name=""ACT""><xs:complexType><xs:sequence>
    <xs:element name=""Nombre"" type=""xs:string""/>
    <xs:element name=""Nota"" type=""xs:string"" minOccurs=""0""/>
  </xs:sequence></xs:complexType></xs:element>
</xs:schema>";
            var schema = XmlSchema.Read(new StringReader(xsd), null)!;
            var arbol = new SchemaTreeItem();

            XSD.TraverseSchemaItem(schema.Items[0], schema, arbol, "es");

            // The children are expected in sequence order, Nombre then Nota; neither states
            // maxOccurs, so both take the XSD default of 1.
            Assert.Equal(new[] { (1, 1), (0, 1) }, arbol.Children.Cast<SchemaTreeItem>().Select(h => (h.MinOccurs, h.MaxOccurs)));
        }
    }
}
