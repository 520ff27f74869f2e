/*
 * Inserts a row into the Entity table through Dapper, using the IO base's connection and optional
 * transaction. CreationDate comes from the database server clock and ConsolidatedXML starts as
 * NULL.
 */
using System.Data;
using MRM=Zenmevo.Webfeel.Models;

namespace Zenmevo.Webfeel.IO
{
    public class EntityIO : IO
    {
        public EntityIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction)
        {
        }


        public void Insert(string EntityID, string user)
        {

            var sql = @"
INSERT INTO [dbo].[Entity]
           ([EntityID]
           ,[CreationDate]
           ,[CreatedBy]
           ,[ConsolidatedXML])
     VALUES
           (@EntityID
           ,GETDATE()
           ,@CreatedBy
           ,NULL)
";

            DapperIO.Execute(_connection, sql, new { EntityID = EntityID, CreatedBy = user }, _transaction);

        }


    }

}
