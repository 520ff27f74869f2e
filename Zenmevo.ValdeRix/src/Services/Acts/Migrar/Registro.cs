/*
 * Carries display, validation and value settings as plain properties, with no behavior beyond its
 * constructor. The constructor gives most string fields an empty default, so they read as empty
 * rather than null. Fields it leaves alone, such as DefaultValue, Speech, ParentXpath and
 * ElementName, start null, and numeric and bool fields start at zero or false.
 */
using System;
using System.Reflection;

namespace Zenmevo.ValdeRix.Services.Acts.Migrar
{
    public class Registro
    {
        public Registro()
        {
            Type = "";
            Description = "";
            // Units starts as two spaces, not an empty string, so a test for an empty string will
            // not treat it as empty.
            Units = "  ";
            // Value and ValueText are typed object but start as empty strings.
            Value = "";
            Line = "";
            RelevantLabel = "";
            RelevantFilter = "";
            // Visible and Enabled are strings that default to the text "true", not bools, so they
            // must be compared as text.
            Visible = "true";
            Enabled = "true";
            DisplayMode = "";
            Fulltext = "";
            CodeSystem = "";
            CodeValue = "";
            Validity = "";
            ValidityMessage = "";
            ControlType = "";
            ValueText = "";
            CssClass = "";
            Style = "";

            Roles = ""; //SE USA PARA ROSTERS PARA DEJAR GUARDADA LA LISTA DE ROLESIDS
        }

        public int ID { get; set; }
        public int ParentID { get; set; }

        public object Value { get; set; }
        public object ValueText { get; set; }
        public string Type { get; set; }
        public string DefaultValue { get; set; }
        public string Description { get; set; }
        public string Units { get; set; }

        public TypeInfo TI { get; set; }
        public int Level { get; set; }
        public string ParentXpath { get; set; }
        public string ElementName { get; set; }
        public string Line { get; set; }
        public int Rows { get; set; }
        public int Width { get; set; }
        public int LabelWidth { get; set; }
        public string Speech { get; set; }
        public bool HasPositives { get; set; }
        // Para indicar si el control text es fecha y hora
        public bool ActDueDate { get; set; }
        public bool IsScore { get; set; }
        public bool IsFormula { get; set; }
        public bool IsRelevant { get; set; }
        public string RelevantLabel { get; set; }
        public string RelevantFilter { get; set; }
        public bool IsIndex { get; set; }
        public bool IsGlobal { get; set; }
        public bool IsGraf { get; set; }
        public bool IsDW { get; set; }
        public string DWName { get; set; }
        public string Visible { get; set; }
        public string Enabled { get; set; }

        public string DisplayMode { get; set; }
        public string Fulltext { get; set; }

        public string CodeSystem { get; set; }
        public string CodeValue { get; set; }
        public string Search { get; set; }
        public string RegularExpresion { get; set; }
        /// <summary>
        /// MinOccurs and MaxOccurs are decimals and start at 0, since the constructor leaves them
        /// unset.
        /// </summary>
        public decimal MinOccurs { get; set; }
        public decimal MaxOccurs { get; set; }
        public int IniSpaces { get; set; }
        public string Identity { get; set; }
        public string AutoIncremental { get; set; }
        public string Validity { get; set; }
        public string ValidityMessage { get; set; }
        public string ControlType { get; set; }
        public string Roles { get; set; }
        public string InnerSchema { get; set; }
        /// <summary>
        /// TableList and TableListRel are declared in XMLObs and start null here.
        /// </summary>
        public TableList TableList { get; set; }
        public TableListRel TableListRel { get; set; }
        public int RLRoleID { get; set; }
        public string RLRelationID { get; set; }
        public string RLEntityType { get; set; }
        public string AscxName { get; set; }
        public string Modalidad { get; set; }
        public string CssClass { get; set; }
        public string Style { get; set; }
    }
}
