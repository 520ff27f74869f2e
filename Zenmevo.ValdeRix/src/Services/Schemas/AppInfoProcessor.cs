/*
 * Copies the xs:appinfo annotations of a schema element onto a SchemaTreeItem. Every markup node
 * is recorded as a name/value pair in AppInfos, and four node names also set a dedicated property
 * on the item.
 */
using Zenmevo.Webfeel.Models.Schemas;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Zenmevo.ValdeRix.Services.Schemas
{
    internal class AppInfoProcessor
    {
        internal static void processAnnotations(XmlSchemaElement elementToProcess, SchemaTreeItem schemaTreeItem)
        {
            // Annotation can be null, so the null-conditional yields a null list and an element
            // without annotations leaves the item unchanged.
            List<XmlSchemaAppInfo> appInfoElements = elementToProcess.Annotation?.Items.OfType<XmlSchemaAppInfo>().ToList();
            if (appInfoElements != null && appInfoElements.Any())
            {
                foreach (XmlSchemaAppInfo item in appInfoElements)
                {
                    foreach (XmlNode node in item.Markup)
                    {
                        // Every node is recorded here, including the four handled below, so
                        // AppInfos keeps the full raw list.
                        schemaTreeItem.AppInfos.Add(new SchemaAppInfo { Name = node.Name, Value = node.InnerText });

                        // node.Name is the qualified name with its prefix, so matching is on the
                        // literal text such as "hl7:type". When a name repeats, the last value
                        // wins.
                        switch (node.Name)
                        {
                            case "hl7:RLRoleID":
                                // An existing CodedConcept is reused, so only its type, name and
                                // id are overwritten.
                                schemaTreeItem.CodedConcept = schemaTreeItem.CodedConcept ?? new CodedConcept();
                                schemaTreeItem.CodedConcept.CodeType = CodeType.WebfeelEntityRole;
                                schemaTreeItem.CodedConcept.CodeName = "RoleId";
                                schemaTreeItem.CodedConcept.CodeId = node.InnerText;
                                break;

                            case "hl7:Validador":
                                schemaTreeItem.RegularExpression = node.InnerText;
                                break;

                            case "hl7:type":
                                schemaTreeItem.Type = node.InnerText;
                                break;

                            case "hl7:ascxName":
                                schemaTreeItem.CustomComponentName = node.InnerText;
                                break;
                        }
                    }
                }
            }
        }
    }
}
