/*
 * Maps a generic EntityRole onto a group model and fills gaps from its consolidated XML.
 * GenerateConsolidatedXml writes a GRUPOS document with TIPO and DESCRIPCION. FromEntityRole first
 * copies the base fields through a shared AutoMapper mapper. It then reads those same two paths
 * back, but only for properties the mapping left null.
 */
using Zenmevo.Webfeel.Models.Entities;
using System.Xml.XPath;

namespace Zenmevo.Webfeel.Models
{
    public class Grupo : EntityRole
    {
        public Grupo() : base(Enums.Roles.Grupos)
        {
        }

        public string Tipo { get; set; }

        public string GenerateConsolidatedXml()
        {
            return $"<GRUPOS><TIPO>{System.Security.SecurityElement.Escape(Tipo)}</TIPO><DESCRIPCION>{System.Security.SecurityElement.Escape(Description)}</DESCRIPCION></GRUPOS>";
        }

        /// <summary>
        /// Built once per type and shared by every FromEntityRole call. It only configures
        /// EntityRole to Grupo, so only inherited members are copied.
        /// </summary>
        private static AutoMapper.IMapper mapper = new AutoMapper.MapperConfiguration((cfg) =>
        {
            cfg.CreateMap<EntityRole, Grupo>();
        }).CreateMapper();

        public static IEntityRole FromEntityRole(EntityRole entityRole)
        {
            // A null input returns null rather than an empty Grupo.
            if (entityRole == null)
                return null;

            // modelo base
            var grupo = mapper.Map<EntityRole, Grupo>(entityRole);

            // datos xml
            if (entityRole.ParseConsolidatedXml != null)
            {
                var xdoc = entityRole.ParseConsolidatedXml;

                // A mapped value wins over the XML. Missing, empty or whitespace-only element text
                // leaves the property null instead of "".
                grupo.Description = grupo.Description ?? (!string.IsNullOrWhiteSpace(xdoc.XPathSelectElement($"/GRUPOS/DESCRIPCION")?.Value) ? xdoc.XPathSelectElement($"/GRUPOS/DESCRIPCION")?.Value : null);
                grupo.Tipo = grupo.Tipo ?? (!string.IsNullOrWhiteSpace(xdoc.XPathSelectElement($"/GRUPOS/TIPO")?.Value) ? xdoc.XPathSelectElement($"/GRUPOS/TIPO")?.Value : null);
            }

            // retornar
            return grupo;
        }
    }
}
