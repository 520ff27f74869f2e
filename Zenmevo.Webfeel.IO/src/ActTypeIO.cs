/*
 * Loads act type definitions from the ActType table by id and renderer type, as a list, or
 * filtered by the roles allowed to use them. GetAsync and GetAllAsync build a WHERE clause string
 * and hand it to haceGet, which appends it to a fixed column list. GetAvailableByRole runs its own
 * join instead.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Models;
using static Zenmevo.Webfeel.Models.Enums;

namespace Zenmevo.Webfeel.IO
{
    public class ActTypeIO : IO
    {
        public ActTypeIO(IDbConnection connection, IDbTransaction transaction) : base(connection, transaction) { }

        public async Task<ActType> GetAsync(int actTypeID, RendererType? rendererType = null)
        {
            // The trailing space lets the renderer condition be appended directly. For id 5 with a
            // renderer type, the clause becomes WHERE ActTypeID = 5 AND RendererType = followed by
            // the enum's integer value.
            var clausulaWhere = $"WHERE ActTypeID = {actTypeID} ";

            if (rendererType != null)
            {
                clausulaWhere += $"AND RendererType = {(int)rendererType}";
            }

            var results = await haceGet(clausulaWhere)
                .ConfigureAwait(false);

            // Single throws when no row, or more than one row, matches.
            return results.Single();
        }
        public async Task<IEnumerable<ActType>> GetAllAsync(RendererType? rendererType = null)
        {
            var clausulaWhere = "";

            if (rendererType != null)
            {
                clausulaWhere += $"WHERE RendererType = {(int)rendererType}";
            }

            return await haceGet(clausulaWhere)
                .ConfigureAwait(false);
        }
        public async Task<IEnumerable<ActType>> GetAvailableByRole(IEnumerable<int> roles)
        {
            // GROUP BY collapses a type linked to several of the requested roles into one row.
            // Only four columns are read, so other ActType properties keep their defaults.
            var sql = @"
SELECT 
Act.ActTypeID,
Act.ActTypeDesc,
Act.RendererType,
Act.ActTypePathJson
FROM ActType Act 
INNER JOIN ActType_Roles_Relation ActRoleRelation 
ON ActRoleRelation.ActTypeID = Act.ActTypeID 
AND ActRoleRelation.RoleID 
IN @roles
WHERE Act.ID_estado_registro = 'A'
GROUP BY Act.ActTypeID, Act.ActTypeDesc, Act.RendererType, Act.ActTypePathJson
";

            return await DapperIO.QueryAsync<ActType>(_connection, sql, new
            {
                roles
            }, _transaction).ConfigureAwait(false);
        }

        private async Task<IEnumerable<ActType>> haceGet(string clausulaWhere, object pars = null)
        {
            var sql = @"
SELECT
	[ActTypeID]
	,[ActTypeDesc]
	,[ActTypeSchema]
	,[ID_estado_registro]
	,[TipoEstudio]
	,[Material]
	,[Nombre]
	,[Categoria]
	,[Historico]
	,[ActoUnico]
	,[ActTypePathJson]
	,[RendererType]
FROM [dbo].[ActType]
" + clausulaWhere;

            return await DapperIO.QueryAsync<ActType>(_connection, sql, pars, _transaction)
                .ConfigureAwait(false);
        }
    }
}
