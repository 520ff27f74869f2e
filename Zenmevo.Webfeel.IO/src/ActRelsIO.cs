/*
 * Reads and writes rows of the ActRels table, each linking an origin act id to a target act id
 * with a relation type and a negation flag. Every statement goes through DapperIO on the
 * connection and optional transaction handed to the constructor, so a caller that passes a
 * transaction gets these writes inside it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    public class ActRelsIO : IO
    {
        public ActRelsIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

        /// <summary>
        /// Blank ids, a blank negation or a relation type of zero or less raise an
        /// ArgumentException with no message before any SQL runs.
        /// </summary>
        public void InsertRelation(string ActIDOrigin, string ActIDTarget, int RelTypeID = 3, string Negation = "N")
        {
            if (string.IsNullOrWhiteSpace(ActIDOrigin) || string.IsNullOrWhiteSpace(ActIDTarget) || RelTypeID <= 0 || string.IsNullOrWhiteSpace(Negation))
            {
                throw new ArgumentException();
            }

            string sql = "INSERT INTO ACTRELS (ActIDOrigin,ActIDTarget,RelTypeID,Negation) VALUES (@ActIDOrigin,@ActIDTarget,@RelTypeID,@Negation)";

            DapperIO.Execute(_connection, sql, new { ActIDOrigin, ActIDTarget, RelTypeID, Negation }, _transaction);
        }

        public void UpdateRelation(string ActIDNuevo, string ActIDAnterior)
        {
            if (string.IsNullOrWhiteSpace(ActIDNuevo) || string.IsNullOrWhiteSpace(ActIDAnterior))
            {
                throw new ArgumentException();
            }

            // Every relation that used the old id as origin or target is repointed to the new id,
            // and then a type 2 relation from new to old is added. The insert comes last so the
            // two updates do not rewrite it. Example: rows A→X and X→B become A→Y and Y→B, plus
            // Y→X.
            string sql = @"
UPDATE ActRels SET ActIDOrigin = @ActIDNuevo WHERE ActIDOrigin = @ActIDAnterior
UPDATE ActRels SET ActIDTarget = @ActIDNuevo WHERE ActIDTarget = @ActIDAnterior
INSERT INTO ACTRELS (ActIDOrigin,ActIDTarget,RelTypeID,Negation) VALUES (@ActIDNuevo,@ActIDAnterior,2,'N')
";

            DapperIO.Execute(_connection, sql, new { ActIDAnterior, ActIDNuevo }, _transaction);
        }

        public async Task<List<ActRel>> GetByActIds(IEnumerable<string> actIds)
        {
            // Matches only on the origin column. Unlike GetInvolvingActIds, this method has no
            // early return, so the id list goes to the query as given.
            var sql = @"
SELECT [ActIDOrigin]
      ,[ActIDTarget]
      ,[RelTypeID]
      ,[Negation]
  FROM [ActRels]
  WHERE [ActIDOrigin] IN @ActIds";

            var results = await DapperIO.QueryAsync<ActRel>(_connection, sql, new
            {
                ActIds = actIds
            }, _transaction).ConfigureAwait(false);

            return results.ToList();
        }

        public async Task<List<ActRel>> GetInvolvingActIds(IEnumerable<string> actIds)
        {
            if (actIds == null || !actIds.Any())
            {
                return new List<ActRel>();
            }

            // Keeps rows where any given id sits on either side of the relation.
            var sql = @"
SELECT [ActIDOrigin]
      ,[ActIDTarget]
      ,[RelTypeID]
      ,[Negation]
  FROM [ActRels]
 WHERE [ActIDOrigin] IN @ActIds
    OR [ActIDTarget] IN @ActIds";

            var results = await DapperIO.QueryAsync<ActRel>(_connection, sql, new
            {
                ActIds = actIds
            }, _transaction).ConfigureAwait(false);

            return results.ToList();
        }
    }
}
