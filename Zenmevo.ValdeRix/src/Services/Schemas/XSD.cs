/*
 * Loads XSD files into compiled schema sets and walks element declarations to pull out localized
 * labels, cardinality and simple-type facets. A path is first resolved against a fallback schemas
 * folder, then parsed, compiled, and usually reduced to its first schema. The two
 * TraverseSchemaItem overloads descend through inline complex types: one calls a callback per
 * element, the other fills a SchemaTreeItem hierarchy. Both pick display text from
 * xs:documentation entries through GetDocumentationFromElement and GetDefaultLabel, which favour
 * the requested language.
 */
using Zenmevo.Webfeel.Models;
using Zenmevo.Webfeel.Models.Schemas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using Zenmevo.Webfeel;


namespace Zenmevo.ValdeRix.Services.Schemas
{
    public static class XSD
    {
        #region Métodos estáticos        
        
        public static XmlSchema ReadSchema(string xsdFilePath, string schemasPath)
        {
            xsdFilePath = GetSchemaFileName(xsdFilePath, schemasPath);

            return ReadSchema(xsdFilePath);
        }

        public static XmlSchema ReadSchema(string xsdFilePath)
        {
            return GetFirstSchema(ReadSchemaSet(xsdFilePath));
        }
        
        /// <summary>
        /// Returns whichever schema the set enumerates first, or null when the set holds none.
        /// </summary>
        public static XmlSchema GetFirstSchema(XmlSchemaSet schemaSet)
        {
            if (schemaSet == null)
                throw new ArgumentNullException("schemaSet");

            foreach (XmlSchema schema in schemaSet.Schemas())
                return schema;

            return null;
        }

        public static XmlSchemaSet ReadSchemaSet(string xsdFilePath, string schemasPath)
        {
            xsdFilePath = GetSchemaFileName(xsdFilePath, schemasPath);

            return ReadSchemaSet(xsdFilePath);
        }
        /// <summary>
        /// A missing file or malformed XSD throws here; nothing is caught.
        /// </summary>
        public static XmlSchemaSet ReadSchemaSet(string xsdFilePath)
        {
            XmlSchemaSet xmlSchemaSet = new XmlSchemaSet();

            // Includes and imports inside the XSD are resolved through this resolver during
            // Compile.
            xmlSchemaSet.XmlResolver = new XUrlResolver();

            using (var stream = new System.IO.FileStream(xsdFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                // Passing the file path as base URI lets relative schemaLocation values resolve
                // against the XSD's own folder.
                using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings(), xsdFilePath))
                {
                    // With no validation handler, schema read errors surface as exceptions rather
                    // than warnings.
                    XmlSchema schema = XmlSchema.Read(reader, null);
                    xmlSchemaSet.Add(schema);
                }
            }

            // Compiling fills post-compilation data such as XmlSchema.Elements, which CopyItemData
            // needs to resolve ref elements.
            xmlSchemaSet.Compile();

            return xmlSchemaSet;
        }

        /// <summary>
        /// Obtiene la ruta del esquema, dependiendo si existe o no el fichero indicado
        /// </summary>
        public static string GetSchemaFileName(string xsdFilePath, string schemasPath)
        {
            string fileName = null;
            // The fallback joins the strings with no separator, so schemasPath must end with one:
            // a missing "x/a.xsd" with schemasPath "schemas/" becomes "schemas/a.xsd". The result
            // is not checked for existence.
            if (!System.IO.File.Exists(xsdFilePath))
                fileName = schemasPath + System.IO.Path.GetFileName(xsdFilePath);
            else
                fileName = xsdFilePath;
            return fileName;
        }
        #endregion

        #region Métodos estáticos        

        /// <summary>
        /// Recorre recursivamente un ítem del esquema, aplicando una acción sobre todos aquellos que sean elementos
        /// </summary>
        public static void TraverseSchemaItem(XmlSchemaObject schemaItem, Action<XmlSchemaElement, string> action, string language)
        {
            if (schemaItem == null)
                throw new ArgumentNullException("schemaItem");
            if (action == null)
                throw new ArgumentNullException("action");

            // The match is on the exact runtime type name, so an item in a sequence or choice that
            // is not an element throws this exception.
            if (schemaItem.GetType().Name != "XmlSchemaElement")
                throw new BusinessException("Elemento no reconocido");

            XmlSchemaElement element = (XmlSchemaElement)schemaItem;

            string label = GetDefaultLabel(GetDocumentationFromElement(element), language)?.Label;

            // Pre-order: the action sees each parent before any of its children.
            action(element, label);

            // Only anonymous complex types declared inline are descended into; elements typed by a
            // named type are reported but their content is not walked. Particles other than
            // sequence or choice are ignored here.
            if (element.SchemaType?.ToString() == "System.Xml.Schema.XmlSchemaComplexType")
            {
                XmlSchemaParticle particle = ((XmlSchemaComplexType)element.SchemaType).Particle;

                if (particle is XmlSchemaSequence)
                {
                    foreach (XmlSchemaObject item in ((XmlSchemaSequence)particle).Items)
                        TraverseSchemaItem(item, action, language);
                }
                else if (particle is XmlSchemaChoice)
                {
                    foreach (XmlSchemaObject item in ((XmlSchemaChoice)particle).Items)
                    {
                        TraverseSchemaItem(item, action, language);
                    }
                }
            }
        }

        /// <summary>
        /// Recorre recursivamente un ítem del esquema, construyendo el árbol de ítems a partir de sus elementos
        /// </summary>
        public static void TraverseSchemaItem(XmlSchemaObject schemaItem, XmlSchema schema, SchemaTreeItem schemaTreeItem, string language)
        {
            if (schemaItem == null)
                throw new ArgumentNullException("schemaItem");
            if (!(schemaItem is XmlSchemaElement))
                throw new BusinessException("Elemento no reconocido");

            XmlSchemaElement element = (XmlSchemaElement)schemaItem;

            // A new item is created only for a null argument; children created below are always
            // passed in, so every recursive call fills an existing item.
            if (schemaTreeItem == null)
                schemaTreeItem = new SchemaTreeItem();

            CopyItemData(element, schema, schemaTreeItem, language);

            if (element.SchemaType is XmlSchemaComplexType complexType)
            {
                XmlSchemaParticle particle = complexType.Particle;

                XmlSchemaObjectCollection items;
                if (particle is XmlSchemaSequence schemaSequence)
                {
                    items = schemaSequence.Items;
                }
                else if (particle is XmlSchemaChoice schemaChoice)
                {
                    items = schemaChoice.Items;
                }
                else
                {
                    // Unlike the callback overload, any other particle, including an absent one on
                    // an empty complex type, stops the traversal with an exception.
                    throw new System.Exception("Elemento complejo no reconocido");
                }

                foreach (XmlSchemaObject item in items)
                {
                    // Parent is set before AddChild and before recursing, so the child is linked
                    // into the tree while its own data is being copied.
                    SchemaTreeItem child = new SchemaTreeItem() { Parent = schemaTreeItem };
                    schemaTreeItem.AddChild(child);
                    TraverseSchemaItem(item, schema, child, language);
                }
            }
        }

        private static void CopyItemData(XmlSchemaElement element, XmlSchema schema, SchemaTreeItem schemaTreeItem, string language)
        {
            XmlSchemaElement referencedElement;

            // A ref element carries no declaration of its own; its data comes from the global
            // element of that name in the compiled schema.
            if (!element.RefName.IsEmpty)
                referencedElement = (XmlSchemaElement)schema.Elements[element.RefName];
            else
                referencedElement = element;

            schemaTreeItem.ElementName = referencedElement.Name ?? referencedElement.RefName.Name;
            schemaTreeItem.Name = (referencedElement.Name ?? referencedElement.RefName.Name);
            schemaTreeItem.Type = referencedElement.SchemaTypeName.Name;
            // Both names take the declaration's Name, falling back to the ref name. Type is the
            // named type and stays empty for inline types.
            AppInfoProcessor.processAnnotations(referencedElement, schemaTreeItem);

            var labels = GetDocumentationFromElement(referencedElement);

            schemaTreeItem.SetLabels(labels);
            schemaTreeItem.DefaultLabel = GetDefaultLabel(labels, language);

            schemaTreeItem.DefaultValue = referencedElement.DefaultValue;

            //Cardinality
            int minOccurs = (!string.IsNullOrWhiteSpace(element.MinOccursString)) ? (int)element.MinOccurs : ((!string.IsNullOrWhiteSpace(referencedElement.MinOccursString)) ? (int)referencedElement.MinOccurs : 1);
            // maxOccurs="unbounded" yields decimal.MaxValue, so it is clamped to int.MaxValue
            // before the int cast.
            int maxOccurs = (!string.IsNullOrWhiteSpace(element.MaxOccursString)) ? (int)Math.Min(element.MaxOccurs, int.MaxValue) : ((!string.IsNullOrWhiteSpace(referencedElement.MaxOccursString)) ? (int)Math.Min(referencedElement.MaxOccurs, int.MaxValue) : 1);

            schemaTreeItem.MinOccurs = minOccurs;
            schemaTreeItem.MaxOccurs = maxOccurs;


            XmlSchemaSimpleType simpleType = referencedElement.SchemaType as XmlSchemaSimpleType;

            if (simpleType != null)
            {
                // Only restriction content is analysed; list and union simple types keep no
                // TypeInfo.
                XmlSchemaSimpleTypeRestriction restriction = simpleType?.Content as XmlSchemaSimpleTypeRestriction;

                if (restriction != null)
                {
                    schemaTreeItem.TypeInfo = processRestrictions(restriction, language);
                    // For an inline restriction of xs:string, Type becomes "string" instead of
                    // staying empty.
                    schemaTreeItem.Type = restriction.BaseTypeName?.Name;
                }
            }
        }

        private static SchemaItemTypeInfo processRestrictions(XmlSchemaSimpleTypeRestriction restriction, string language)
        {
            var typeInfo = new SchemaItemTypeInfo();

            // A repeated facet kind other than enumeration overwrites the previous value, so with
            // two patterns only the last is kept. Enumerations accumulate in order.
            foreach (XmlSchemaObject item in restriction.Facets)
            {
                XmlSchemaFacet facet = (XmlSchemaFacet)item;

                if (facet is XmlSchemaLengthFacet)
                    typeInfo.Length = facet.Value;
                else if (facet is XmlSchemaMinLengthFacet)
                    typeInfo.MinLength = facet.Value;
                else if (facet is XmlSchemaMaxLengthFacet)
                    typeInfo.MaxLength = facet.Value;
                else if (facet is XmlSchemaPatternFacet)
                    typeInfo.Pattern = facet.Value;
                else if (facet is XmlSchemaEnumerationFacet)
                {
                    var enumInfo = ProcessEnumeration(facet, language);
                    typeInfo.Enumeration.Add(enumInfo);
                }
                else if (facet is XmlSchemaMaxInclusiveFacet)
                    typeInfo.MaxInclusive = facet.Value;
                else if (facet is XmlSchemaMaxExclusiveFacet)
                    typeInfo.MaxExclusive = facet.Value;
                else if (facet is XmlSchemaMinInclusiveFacet)
                    typeInfo.MinInclusive = facet.Value;
                else if (facet is XmlSchemaMinExclusiveFacet)
                    typeInfo.MinExclusive = facet.Value;
                else if (facet is XmlSchemaFractionDigitsFacet)
                    typeInfo.FractionDigits = facet.Value;
                else if (facet is XmlSchemaTotalDigitsFacet)
                    typeInfo.TotalDigits = facet.Value;
                else if (facet is XmlSchemaWhiteSpaceFacet)
                    typeInfo.Whitespace = facet.Value;
            }

            return typeInfo;
        }

        private static Enumeration ProcessEnumeration(XmlSchemaFacet facet, string language)
        {
            // Values are visible by default; only an hl7:security appinfo node with a visible
            // attribute changes that.
            var visible = "true";

            XmlSchemaAnnotation annotation = facet.Annotation;

            try
            {
                List<LocalizedLabel> labels = new List<LocalizedLabel>();

                if (annotation != null)
                {
                    foreach (XmlSchemaObject item in annotation.Items)
                    {
                        if (item is XmlSchemaAppInfo)
                        {
                            foreach (var node in ((XmlSchemaAppInfo)item).Markup)
                            {
                                // The node name is compared literally including the prefix, so the
                                // same namespace under another prefix is not matched.
                                if (node.Name == "hl7:security")
                                {
                                    visible = node.Attributes["visible"].InnerText;

                                    if (node.Attributes["displayMode"] != null)
                                    {
                                        var displayMode = node.Attributes["displayMode"].InnerText;
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Every annotation item that is not appinfo is treated as
                            // documentation, taking the first markup node's Value with xml:lang as
                            // the language.
                            XmlSchemaDocumentation documentation = (item as XmlSchemaDocumentation);

                            var label = new LocalizedLabel() { Label = documentation != null && documentation.Markup.Length > 0 ? documentation?.Markup[0].Value : null, Lang = documentation.Language };
                            labels.Add(label);
                        }
                    }
                }

                var enumFacet = new Enumeration() { Value = facet.Value, Visible = visible };

                enumFacet.SetLabels(labels);
                enumFacet.DefaultLabel = GetDefaultLabel(labels, language);

                return enumFacet;
            }
            catch (Exception)
            {
                throw;
            }

        }

        #endregion

        #region Métodos internos estáticos

        /// <summary>
        /// Each xs:documentation gives one label. The Value of its first markup node is the text
        /// when that node is text, and null for an element node.
        /// </summary>
        internal static List<LocalizedLabel> GetDocumentationFromElement(XmlSchemaElement element)
        {
            if (element == null)
                throw new ArgumentNullException("element");

            var docs = element.Annotation?.Items.OfType<XmlSchemaDocumentation>().ToList();

            // Callers get an empty list, never null, so GetDefaultLabel can be called directly on
            // the result.
            if (docs == null || !docs.Any())
                return new List<LocalizedLabel>();

            var labels = new List<LocalizedLabel>();

            foreach (var doc in docs)
            {
                labels.Add(
                    new LocalizedLabel()
                    {
                        Lang = doc.Language,
                        Label = doc.Markup.Length > 0 ? doc.Markup[0].Value : null
                    });
            }

            return labels;
        }

        internal static LocalizedLabel GetDefaultLabel(List<LocalizedLabel> labels, string language)
        {
            if (labels == null)
                throw new ArgumentNullException("labels");

            if (!labels.Any())
                return null;

            // Language matching ignores case: with labels es "Nombre" and en "Name", language "EN"
            // gives "Name", while "fr" or a null language falls back to the first label, "Nombre".
            var label = labels.Where(d => d.Lang?.Equals(language, StringComparison.OrdinalIgnoreCase) == true).FirstOrDefault();

            if (label == null)
                label = labels.FirstOrDefault();

            if (label == null)
                label = labels.Where(d => string.IsNullOrEmpty(d.Lang)).FirstOrDefault();

            return label;
        }
        #endregion
    }
}
