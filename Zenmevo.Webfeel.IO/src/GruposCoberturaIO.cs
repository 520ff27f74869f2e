/*
 * Lists group descriptions read from the XML of role-300 entity-role rows, either alone or paired
 * with each row's EntRoleId.
 */
using Dapper;
using Zenmevo.Webfeel.Models.Turnos;
using System.Collections.Generic;
using System.Data;

namespace Zenmevo.Webfeel.IO
{
    public class GruposCoberturaIO : IO
    {
        public GruposCoberturaIO(IDbConnection connection, IDbTransaction transaction = null)
            : base(connection, transaction) { }

        public IEnumerable<GrupoCoberturaDTO> GetAll()
        {
            // Reads the first DESCRIPCION under the GRUPOS root as varchar(256). DISTINCT then
            // collapses rows that share the same text.
            var sql = @"
                SELECT DISTINCT
                CAST(ConsolidatedXML AS XML).value('(/GRUPOS/DESCRIPCION)[1]', 'varchar(256)') AS Grupo
                FROM EntityRole 
                WHERE RoleID = 300";

            return _connection.Query<GrupoCoberturaDTO>(sql, null, _transaction);
        }

        public IEnumerable<GrupoCoberturaDTO> GetGrupos()
        {
            // Here DISTINCT applies to the pair of description and EntRoleId, so one description
            // can appear once for each row that carries it.
            var sql = @"
        SELECT DISTINCT
            CAST(ConsolidatedXML AS XML).value('(/GRUPOS/DESCRIPCION)[1]', 'varchar(256)') AS Grupo,
            EntRoleId
        FROM EntityRole
        WHERE RoleID = 300";

            return _connection.Query<GrupoCoberturaDTO>(sql, null, _transaction);
        }
    }
}
