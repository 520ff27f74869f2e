/*
 * Builds a flat list of dictionary codes from an XSD by walking its elements recursively. Each
 * annotated element's hl7 appinfo markup and es-AR documentation go into one DictionaryCode. The
 * parsed schema and the list are static and are built once, under a lock, by the first constructor
 * call; later instances share that list through DictionaryCodes, whatever path they pass. ReadItem
 * carries the element path downward, so each code records where it sits. Complex-typed elements
 * are descended into rather than recorded, unless an hl7:type annotation replaced their type text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using Zenmevo.ValdeRix.Repositories;
using Zenmevo.Webfeel.Models;
using System.Xml;
using System.Xml.Schema;
using Zenmevo.ValdeRix.Services.Schemas;

namespace Zenmevo.ValdeRix.Services.Acts
{
    public class DataDict
    {
        /// <summary>
        /// This is an instance accessor over the static list. Every DataDict returns the same List
        /// object, so a change made through one instance is seen by all of them.
        /// </summary>
        public List<DictionaryCode> DictionaryCodes { get { return _dictionaryCodes; } }
        private static XmlSchema schema = null;
        private static readonly object syncRoot = new object();
        /// <summary>
        /// Filled once by ReadCodes; null means the list has not been built yet.
        /// </summary>
        private static List<DictionaryCode> _dictionaryCodes = null;
        /// <summary>
        /// The path matters only for the first instance; once the codes exist, later paths are
        /// ignored.
        /// </summary>
        public DataDict(string xsdFilePath)
        {
            ReadCodes(xsdFilePath);
        }
        private static void ReadCodes(string xsdFilePath)
        {
            // The lock and the null check together make concurrent first constructions read the
            // schema only once. Any instance's constructor finishes only after the list has been
            // filled, so whoever holds an instance sees the complete list.
            lock (syncRoot)
            {
                if (_dictionaryCodes == null)
                {
                    schema = XSD.ReadSchema(xsdFilePath);
                    _dictionaryCodes = new List<DictionaryCode>();
                    // Only top-level schema items are walked from an empty path; nested elements
                    // are reached through recursion.
                    foreach (XmlSchemaObject SO in schema.Items)
                    {
                        ReadItem(SO, "");
                    }
                }
            }
        }
        private static void ReadItem(XmlSchemaObject SO, string xpath)
        {
            // Flags and names are local to each call, so nothing carries over from a parent
            // element to its children.
            bool isNumeric = false;
            bool isRelevant = false;
            bool isDW = false;
            bool isGlobal = false;
            string fulltext = "";
            string globalName = "";
            string dwName = "";
            string dwCat = "";
            switch (SO.GetType().ToString())
            {
                case "System.Xml.Schema.XmlSchemaElement":
                    XmlSchemaElement SE = (XmlSchemaElement)SO;
                    // Only annotated, locally declared elements (not ref references) can produce a
                    // code. Unannotated ones are still descended into further down.
                    if (SE.Annotation != null && SE.RefName.IsEmpty)
                    {
                        string type;
                        // The default type text is the CLR class name of the schema type, such as
                        // System.Xml.Schema.XmlSchemaSimpleType. The complex-type test below
                        // compares against that string.
                        if (SE.ElementSchemaType != null)
                            type = SE.ElementSchemaType.ToString();
                        else
                            type = "";
                        foreach (XmlSchemaObject SA in SE.Annotation.Items)
                        {
                            if (SA.GetType().ToString() == "System.Xml.Schema.XmlSchemaAppInfo")
                            {
                                XmlSchemaAppInfo AI = (XmlSchemaAppInfo)SA;
                                // Flags reset at each appinfo block, so when there are several
                                // blocks only the last one's flags count. fulltext, globalName,
                                // dwName and dwCat keep whatever earlier blocks set.
                                isRelevant = false;
                                isNumeric = false;
                                isDW = false;
                                isGlobal = false;
                                foreach (XmlNode XN in AI.Markup)
                                {
                                    switch (XN.Name)
                                    {
                                        case "hl7:type":
                                            // NM, integer, float and decimal mark the code as
                                            // numeric. Any hl7:type value also replaces the type
                                            // string.
                                            if (XN.InnerText == "NM" || XN.InnerText == "integer" || XN.InnerText == "float" || XN.InnerText == "decimal")
                                                isNumeric = true;
                                            type = XN.InnerText;
                                            break;
                                        case "hl7:relevant":
                                            isRelevant = true;
                                            break;
                                        case "hl7:dw":
                                            isDW = true;
                                            if (XN.Attributes["name"] != null) dwName = XN.Attributes["name"].InnerText;
                                            if (XN.Attributes["cat"] != null) dwCat = XN.Attributes["cat"].InnerText;
                                            break;
                                        case "hl7:global":
                                            isGlobal = true;
                                            if (XN.Attributes["name"] != null) globalName = XN.Attributes["name"].InnerText;
                                            break;
                                        case "hl7:fulltext":
                                            // Each entry is put in front, followed by a space:
                                            // entries a then b give "b a ".
                                            fulltext = XN.InnerText + " " + fulltext;
                                            break;
                                    }
                                }
                            }
                            else if (SA.GetType().ToString() == "System.Xml.Schema.XmlSchemaDocumentation")
                            {
                                XmlSchemaDocumentation SD = (XmlSchemaDocumentation)SA;
                                // An es-AR documentation node replaces any fulltext built so far
                                // with the Value of its first markup node. That Value is null when
                                // the node is an element rather than text, and a null fulltext
                                // triggers the fallback description below.
                                if (SD.Language == "es-AR") fulltext = ((XmlNode)SD.Markup.GetValue(0))?.Value;
                            }
                        }
                        // Elements whose type text is the complex-type class name are not
                        // recorded, and neither is an element named SI in any letter case.
                        if (type != "System.Xml.Schema.XmlSchemaComplexType" && SE.Name.ToUpper(CultureInfo.InvariantCulture) != "SI")
                        {
                            var desc = fulltext ?? "_*" + SE.Name; //si el texto es nulo pongo el codigo como descripcion con un _*
                            // The path fields join the parent path with the name, the description,
                            // or name|type. At path /ACT, element Peso of type NM gives XFullName
                            // /ACT/Peso and XFullCodeandType /ACT/Peso|NM. Global name, DW name
                            // and DW category fall back to the element name when they are not
                            // annotated.
                            var firstCode = new DictionaryCode
                            {
                                Code = SE.Name,
                                Desc = desc,
                                Type = type,
                                DefaultValue = SE.DefaultValue,
                                QualifiedName = SE.QualifiedName.ToString(),
                                CodeType = SE.Name + "|" + type,
                                XPath = xpath,
                                XFullName = xpath + "/" + SE.Name,
                                XFullDescName = xpath + "/" + desc,
                                XFullCodeandType = xpath + "/" + SE.Name + "|" + type,
                                GlobalName = string.IsNullOrWhiteSpace(globalName) ? SE.Name : globalName,
                                DWName = string.IsNullOrWhiteSpace(dwName) ? SE.Name : dwName,
                                DWCat = string.IsNullOrWhiteSpace(dwCat) ? SE.Name : dwCat,
                                IsNumeric = isNumeric,
                                IsRelevant = isRelevant,
                                IsDW = isDW,
                                IsGlobal = isGlobal
                            };
                            _dictionaryCodes.Add(firstCode);
                        }
                    }
                    // Recursion happens whether or not this element was recorded, and it adds this
                    // element's name to the path. Only sequence particles are followed, so choice
                    // or all content is not walked.
                    if (SE.ElementSchemaType != null && SE.ElementSchemaType.ToString() == "System.Xml.Schema.XmlSchemaComplexType")
                    {

                        XmlSchemaComplexType SCT = (XmlSchemaComplexType)SE.ElementSchemaType;
                        if (SCT.Particle != null && SCT.Particle.ToString() == "System.Xml.Schema.XmlSchemaSequence")
                        {
                            foreach (XmlSchemaObject SSO in ((XmlSchemaSequence)SCT.Particle).Items)
                                ReadItem(SSO, xpath + "/" + SE.Name);
                        }
                    }
                    break;
                case "System.Xml.Schema.XmlSchemaComplexType":
                    XmlSchemaComplexType SCTT = (XmlSchemaComplexType)SO;
                    if (SCTT.Particle != null && SCTT.Particle.ToString() == "System.Xml.Schema.XmlSchemaComplexType")
                    {
                        {
                            foreach (XmlSchemaObject SSO in ((XmlSchemaSequence)SCTT.Particle).Items)
                                ReadItem(SSO, xpath);
                        }
                    }
                    break;
            }
        }
    }
    /// <summary>
    /// One flattened schema element as ReadItem fills it. Desc is never null, but DefaultValue can
    /// be.
    /// </summary>
    public class DictionaryCode
    {
        public string Code { get; set; }
        public string Desc { get; set; }
        public string Type { get; set; }
        public string DefaultValue { get; set; }
        public string QualifiedName { get; set; }
        public string CodeType { get; set; }
        public string XPath { get; set; }
        public string XFullName { get; set; }
        public string XFullDescName { get; set; }
        public string XFullCodeandType { get; set; }
        public string GlobalName { get; set; }
        public string DWName { get; set; }
        public string DWCat { get; set; }
        public bool IsNumeric { get; set; }
        public bool IsRelevant { get; set; }
        public bool IsDW { get; set; }
        public bool IsGlobal { get; set; }
    }
}
