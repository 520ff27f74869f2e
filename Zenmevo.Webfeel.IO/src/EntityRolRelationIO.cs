/*
 * Reads and writes EntityRolRelation rows through Dapper. Each row links one entity-role ID to a
 * related one, with a relation ID and an optional date span. Every command runs on the connection
 * and optional transaction held by the IO base class, so calls share a transaction when the caller
 * passes one in. Update, Delete and Get all find a row by the pair EntityRolID and
 * EntityRolIDRelated.
 */
using System.Collections.Generic;
using System.Data;
using Dapper;
using Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    public class EntityRolRelationIO : IO
    {
        public EntityRolRelationIO(IDbConnection connection, IDbTransaction tran = null) : base(connection, tran) { }

        public void Insert(EntityRolRelation entityRoleRelation)
        {
            const string sql = @"
INSERT INTO 
	[dbo].[EntityRolRelation]
	(
		[EntityRolID],
		[EntityRolIDRelated],
		[RelationID],
		[DateFrom],
		[Dateto]
	)
VALUES
    (
		@EntityRolID,
		@EntityRolIDRelated,
		@RelationID,
		@DateFrom,
		@Dateto
	);
";

            // Each date is sent as text with a two-digit day, a two-digit month and a four-digit
            // year, separated by slashes. A date without a value is sent as null, which leaves the
            // column empty.
            _connection.Execute(sql, new
            {
                entityRoleRelation.EntityRolID,
                entityRoleRelation.EntityRolIDRelated,
                entityRoleRelation.RelationID,
                DateFrom = entityRoleRelation.DateFrom.HasValue ? entityRoleRelation.DateFrom.Value.ToString("dd/MM/yyyy"): null,
                Dateto = entityRoleRelation.Dateto.HasValue ? entityRoleRelation.Dateto.Value.ToString("dd/MM/yyyy"): null
            }, _transaction);
        }

        public void Update(EntityRolRelation entityRoleRelation)
        {
            const string sql = @"
UPDATE       
	EntityRolRelation
SET
	RelationID = @RelationID, 
	DateFrom = @DateFrom, 
	Dateto = @Dateto
WHERE 
	EntityRolID = @EntityRolID 
AND 
	EntityRolIDRelated = @EntityRolIDRelated";

            // Only the relation ID and the two dates change, and the key pair picks the row. When
            // no row has that pair, the statement changes nothing and raises no error.
            _connection.Execute(sql, new
            {
                entityRoleRelation.EntityRolID,
                entityRoleRelation.EntityRolIDRelated,
                entityRoleRelation.RelationID,
                DateFrom = entityRoleRelation.DateFrom.HasValue ? entityRoleRelation.DateFrom.Value.ToString("dd/MM/yyyy"): null,
                Dateto = entityRoleRelation.Dateto.HasValue ? entityRoleRelation.Dateto.Value.ToString("dd/MM/yyyy"): null
            }, _transaction);
        }

        public void Delete(int EntityRolID, int EntityRolIDRelated)
        {
            const string sql = @"
DELETE FROM 
	[dbo].[EntityRolRelation]
WHERE 
	EntityRolID = @EntityRolID 
AND 
	EntityRolIDRelated = @EntityRolIDRelated";

            _connection.Execute(sql, new
            {
                EntityRolID,
                EntityRolIDRelated
            }, _transaction);
        }

        public IEnumerable<EntityRolRelation> GetAll()
        {
            const string sql = @"
SELECT        
	RelationID, 
	DateFrom, 
	Dateto, 
	EntityRolID, 
	EntityRolIDRelated
FROM            
	EntityRolRelation
";

            // No parameters are passed, and the whole result is buffered before it is returned.
            return _connection.Query<EntityRolRelation>(sql, null, _transaction, true);
        }

        public EntityRolRelation Get(int EntityRolID, int EntityRolIDRelated)
        {
            const string sql = @"
SELECT        
	RelationID, 
	DateFrom, 
	Dateto, 
	EntityRolID, 
	EntityRolIDRelated
FROM            
	EntityRolRelation
WHERE        
	EntityRolID = @EntityRolID
AND 
	EntityRolIDRelated = @EntityRolIDRelated
";

            // QuerySingle throws when the key pair matches no row, and also when it matches more
            // than one.
            return _connection.QuerySingle<EntityRolRelation>(sql, new { EntityRolID, EntityRolIDRelated }, _transaction);
        }

        public IEnumerable<EntityRolRelation> GetByEntityRolIDRelated(int EntityRolIDRelated)
        {
            // Keeps only open relations that point at the given related ID: Dateto is null, or is
            // blank or a single dash after trimming. DateFrom and Dateto are not selected, so
            // those properties stay unset on the returned objects.
            const string sql = @"
SELECT
	RelationID,
	EntityRolID,
	EntityRolIDRelated
FROM
	EntityRolRelation
WHERE
	EntityRolIDRelated = @EntityRolIDRelated
	AND (Dateto IS NULL OR LTRIM(RTRIM(Dateto)) IN ('', '-'))
";

            return _connection.Query<EntityRolRelation>(sql, new { EntityRolIDRelated }, _transaction, true);
        }
    }
}
