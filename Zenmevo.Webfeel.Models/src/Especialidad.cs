/*
 * Specialty in the Especialidad role whose consolidated XML carries the inherited Description
 * under both NAME and DESCRIPCION.
 */
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    using Zenmevo.Webfeel.Models.Entities;

    using AutoMapper;

    using System.Xml.XPath;



    // Especialidad.cs
    public class Especialidad : EntityRole
    {
        public Especialidad() : base(Enums.Roles.Especialidad)
        {
        }

        /// <summary>
        /// Built by string concatenation, so escaping is what keeps characters such as &amp; and
        /// &lt; from breaking the markup.
        /// </summary>
        public string GenerateConsolidatedXml()
        { 
            // NAME and DESCRIPCION both repeat Description, escaped for XML.
            return "<ESPECIALIDAD><NAME>" + System.Security.SecurityElement.Escape(this.Description) + "</NAME><DESCRIPCION>" + System.Security.SecurityElement.Escape(this.Description) + "</DESCRIPCION></ESPECIALIDAD>";
        }
    }
}
