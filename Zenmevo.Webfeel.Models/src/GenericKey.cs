/*
 * Key-value record attached to a target of a given type and id, valid within an optional date
 * range. DBTargetType exposes the target type as its enum name for storage.
 */
using System;

namespace Zenmevo.Webfeel.Models
{
    // GenericKey.cs
    public class GenericKey
    {
        /// <summary>
        /// Explicit numbers: Documento 0, Cobertura 1, Matricula 2.
        /// </summary>
        public enum KeyPrefix
        {
            Documento = 0,
            Cobertura = 1,
            Matricula = 2
        }


        public enum GenericKeyTargetType
        {
            EntityRole,
            EntityRelation,
            Person,
            Act
        }

        public int GenericKeyId { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public GenericKeyTargetType TargetType { get; set; }

        public string DBTargetType
        {
            get
            {
                return TargetType.ToString();
            }
            // Enum.Parse is case-sensitive and throws on a name outside the four members or on
            // null; "Person" sets TargetType to Person.
            set
            {
                TargetType = (GenericKeyTargetType)Enum.Parse(typeof(GenericKeyTargetType), value);
            }
        }
        public string TargetId { get; set; }
        public DateTime? DateFrom { get; set; }
        public DateTime? DateTo { get; set; }
    }
}
