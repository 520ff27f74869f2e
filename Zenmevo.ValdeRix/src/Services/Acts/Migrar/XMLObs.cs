/*
 * Declares plain data shapes: a field hierarchy rooted at GenericField, lookup settings in
 * TableList, and a TableListRel variant that adds a second table, field, command and description
 * plus a relation field name. It also declares enumeration items for enumerated fields. Apart from
 * the list set up in EnumerationField's constructor, these types only store values, through public
 * fields or properties over private backing fields. Registro holds TableList and TableListRel
 * values.
 */
using System;
using System.Collections.Generic;

namespace Zenmevo.ValdeRix.Services.Acts.Migrar
{
    public class XMLObs
    {
        public XMLObs()
        {
        }
    }
    /// <summary>
    /// Base for field descriptions. All its members are public fields, and Width and FontSize are
    /// stored as strings, not numbers.
    /// </summary>
    public class GenericField
    {
        public string Name;
        public string Type;
        public string Label;
        public string Width;
        public string FontSize;
    }
    /// <summary>
    /// Adds a list of enumeration items to the base field.
    /// </summary>
    public class EnumerationField : Zenmevo.ValdeRix.Services.Acts.Migrar.GenericField
    {
        public System.Collections.Generic.List<Zenmevo.ValdeRix.Services.Acts.Migrar.enumeration> Enumerations;

        /// <summary>
        /// The list is created here, so Enumerations is not null after construction unless someone
        /// reassigns it.
        /// </summary>
        public EnumerationField()
        {
            Enumerations = new System.Collections.Generic.List<Zenmevo.ValdeRix.Services.Acts.Migrar.enumeration>();
        }
    }
    /// <summary>
    /// Adds a numeric RoleID and an EntityType string to the base field. Neither is set by default,
    /// so RoleID starts at 0.
    /// </summary>
    public class RoleListField : Zenmevo.ValdeRix.Services.Acts.Migrar.GenericField
    {
        public int RoleID;
        public string EntityType;
    }

    /// <summary>
    /// Each property only reads and writes its private field. NumberRows defaults to 0 and Multiple
    /// to false.
    /// </summary>
    public class TableList
    {
        private string _FieldValue;
        public string FieldValue
        {
            get { return _FieldValue; }
            set { _FieldValue = value; }
        }
        private string _DescriptionExp;
        public string DescriptionExp
        {
            get { return _DescriptionExp; }
            set { _DescriptionExp = value; }
        }
        private string _ConnString;
        public string ConnString
        {
            get { return _ConnString; }
            set { _ConnString = value; }
        }
        private string _TableName;
        public string TableName
        {
            get { return _TableName; }
            set { _TableName = value; }
        }
        private string _CommandText;
        public string CommandText
        {
            get { return _CommandText; }
            set { _CommandText = value; }
        }
        private int _NumberRows;
        public int NumberRows
        {
            get { return _NumberRows; }
            set { _NumberRows = value; }
        }
        private bool _Multiple;
        public bool Multiple
        {
            get { return _Multiple; }
            set { _Multiple = value; }
        }
        public TableList()
        {
        }
    }

    /// <summary>
    /// Visible is a string, as in Registro, rather than a bool; all three values start null.
    /// </summary>
    public class enumeration
    {
        private string _Value;
        public string Value
        {
            get { return _Value; }
            set { _Value = value; }
        }
        private string _Text;
        public string Text
        {
            get { return _Text; }
            set { _Text = value; }
        }
        private string _Visible;
        public string Visible
        {
            get { return _Visible; }
            set { _Visible = value; }
        }
    }

    /// <summary>
    /// Holds the same settings as TableList plus a second set (TableName2, FieldValue2,
    /// CommandText2 and DescriptionExp2) and FieldNameRelation. The backing fields for the second
    /// set are declared further down.
    /// </summary>
    public class TableListRel
    {
        private string _FieldValue;
        public string FieldValue
        {
            get { return _FieldValue; }
            set { _FieldValue = value; }
        }
        private string _DescriptionExp;
        public string DescriptionExp
        {
            get { return _DescriptionExp; }
            set { _DescriptionExp = value; }
        }
        /// <summary>
        /// Reads and writes _FieldValue2, which is declared lower in the class. Field order does
        /// not matter for this in C#.
        /// </summary>
        public string FieldValue2
        {
            get { return _FieldValue2; }
            set { _FieldValue2 = value; }
        }
        public string DescriptionExp2
        {
            get { return _DescriptionExp2; }
            set { _DescriptionExp2 = value; }
        }
        private string _ConnString;
        public string ConnString
        {
            get { return _ConnString; }
            set { _ConnString = value; }
        }
        private string _TableName;
        public string TableName
        {
            get { return _TableName; }
            set { _TableName = value; }
        }
        private string _CommandText;
        public string CommandText
        {
            get { return _CommandText; }
            set { _CommandText = value; }
        }
        public string TableName2
        {
            get { return _TableName2; }
            set { _TableName2 = value; }
        }
        public string CommandText2
        {
            get { return _CommandText2; }
            set { _CommandText2 = value; }
        }
        /// <summary>
        /// NumberRows and Multiple start at 0 and false, as in TableList.
        /// </summary>
        private int _NumberRows;
        public int NumberRows
        {
            get { return _NumberRows; }
            set { _NumberRows = value; }
        }
        private bool _Multiple;
        public bool Multiple
        {
            get { return _Multiple; }
            set { _Multiple = value; }
        }
        private string _TableName2;
        private string _FieldValue2;
        private string _CommandText2;
        private string _DescriptionExp2;
        private string _FieldNameRelation;
        public string FieldNameRelation
        {
            get { return _FieldNameRelation; }
            set { _FieldNameRelation = value; }
        }
        private string _lblDrop2;
        public string lblDrop2
        {
            get { return _lblDrop2; }
            set { _lblDrop2 = value; }
        }
    }

    class XSLParameters
    {

        public string connectionString;
        public string connectionStringTW;


        public System.Xml.Xsl.XsltArgumentList getXslParameters(String action, Boolean isNewAct, Zenmevo.Webfeel.Models.Paciente Cpatient
            , String RelatedAct, Zenmevo.Webfeel.Models.Act Act, DateTime ActDateFromNew = new DateTime())
        {
            return new System.Xml.Xsl.XsltArgumentList();
        }
    }
}
