/*
 * Group model whose GenerateConsolidatedXml writes the inherited Description and its Observation
 * as escaped elements under a GRUPOS root.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.Models.Entities;

namespace Zenmevo.Webfeel.Models
{
    public class GrupoEspecialidades : EntityRole
    {
        public GrupoEspecialidades() : base(Enums.Roles.GrupoEspecialidades)
        {
        }

        public List<Especialidad> Especialidades { get; set; }

        public string Observation { get; set; }

        public string GenerateConsolidatedXml()
        {
            // Same GRUPOS root as Grupo, but with OBSERVACION in place of TIPO.
            return $"<GRUPOS><DESCRIPCION>{System.Security.SecurityElement.Escape(Description)}</DESCRIPCION><OBSERVACION>{System.Security.SecurityElement.Escape(Observation)}</OBSERVACION></GRUPOS>";
        }
    }
}
