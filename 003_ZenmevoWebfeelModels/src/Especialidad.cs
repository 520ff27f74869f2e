using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    using Zenmevo.Webfeel.Models.Entities;

    using AutoMapper;

    using System.Xml.XPath;



    // Especialidad.cs
    public class Especialidad : EntityRole
    {
        /// <summary>
        /// Fixes the role to Especialidad.
        /// </summary>
        public Especialidad() : base(Enums.Roles.Especialidad)
        {
        }

        public string GenerateConsolidatedXml()
        { 
            // Built by concatenation without escaping, so a Description containing "<" or "&"
            // gives malformed XML. NAME and DESCRIPCION both repeat Description.
            return "<ESPECIALIDAD><NAME>" + this.Description + "</NAME><DESCRIPCION>" + this.Description + "</DESCRIPCION></ESPECIALIDAD>";
        }
    }
}
