/*
 * Builds an SQL fragment "AND campoOrigen IN (...)" that keeps rows whose field is an entity
 * related through EntityRelation with RolID 995 and the given related role, or that entity's
 * EntRoleID in that role when porEntityRole is set. The caller must bind the date parameters; a
 * null date leaves that side open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zenmevo.Webfeel.IO
{
    class Util
    {
        public static string GetFiltroEmpresas(string campoOrigen, int RolRelatedID, IEnumerable<string> Empresas = null, bool porEntityRole = false, string desdeParam = "@desde", string hastaParam = "@hasta")
        {
            string filtroEmpresas = "";
            // The company filter is left out when Empresas is null, empty or contains "*";
            // otherwise the caller must also bind @Empresas.
            if (Empresas != null && Empresas.Any() && !Empresas.Contains("*"))
                filtroEmpresas = @"AND rel.EntityID in @Empresas";

            string join = "select rel.EntityRelatedID FROM EntityRelation rel ";
            if (porEntityRole)
                join = "select rol.EntRoleID FROM EntityRelation rel Inner Join EntityRole rol on rel.EntityRelatedID = rol.EntityID and rol.RoleID = rel.RolRelatedID ";

            return $@"
AND {campoOrigen} IN (
	{join}
	WHERE rel.RolID = 995 and rel.RolRelatedID = {RolRelatedID.ToString()}
	{filtroEmpresas}
	AND ({hastaParam} is null or rel.dateFrom is null or rel.dateFrom <= {hastaParam}) 
	AND ({desdeParam} is null or rel.dateTo is null or rel.dateTo >= {desdeParam})
)
";

        }
    }
}
