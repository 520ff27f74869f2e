/*
 * Builds a SQL fragment that limits a column to entities reached through EntityRelation rows with
 * RolID 995, optionally narrowed to given Empresas and a date window.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Calvitec.IO
{
    class Util
    {
        public static string GetFiltroEmpresas(string campoOrigen, int RolRelatedID, IEnumerable<string> Empresas = null, bool porEntityRole = false, string desdeParam = "@desde", string hastaParam = "@hasta")
        {
            string filtroEmpresas = ""; //por defecto accede a todas las empresas. Si usuario solo acceso a algunas, solo devolver όrdenes_Trabajo de esas

            // Null, or a list containing "*", applies no Empresas filter. Otherwise the caller
            // must supply an @Empresas list, which Dapper expands.
            if (Empresas != null && !Empresas.Contains("*"))
            {
                filtroEmpresas = "AND rel.EntityID in @Empresas";
            }

            string select = "select rel.EntityRelatedID FROM EntityRelation rel ";
            if (porEntityRole)
            {
                select = "select rol.EntRoleID FROM EntityRelation rel Inner Join EntityRole rol on rel.EntityRelatedID = rol.EntityID and rol.RoleID = rel.RolRelatedID ";
            }

            // A null date parameter or a null relation date leaves that side open, so a relation
            // whose dateTo falls before @desde is excluded.
            return $@"
AND {campoOrigen} IN (
	{select}
	WHERE rel.RolID = 995 and rel.RolRelatedID = {RolRelatedID}
	{filtroEmpresas}
	AND ({hastaParam} is null or rel.dateFrom is null or rel.dateFrom <= {hastaParam}) 
	AND ({desdeParam} is null or rel.dateTo is null or rel.dateTo >= {desdeParam})
)
";
        }
    }
}
