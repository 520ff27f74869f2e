/*
 * Inserts a single ReglaRelation row inside the caller's connection and transaction, then writes
 * the new identity back onto the object. The same batch returns the new key through
 * SCOPE_IDENTITY, so no second query is needed.
 */
using System.Data.SqlClient;
using Zenmevo.Webfeel.Models.Turnos;
using System.Data;
using Zenmevo.Webfeel.Models.General;
using Newtonsoft.Json;
using System.Linq.Expressions;

namespace Zenmevo.Webfeel.IO.Turnos
{
	public class ReglaRelationIO : IO
	{
		public ReglaRelationIO(IDbConnection connection, IDbTransaction transaction)
			: base(connection, transaction)
		{
		}

		public void Insert(ReglaRelation reglaRelation)
		{
			var query = @"
INSERT INTO [dbo].[ReglaRelation]
           ([RelationType]
           ,[OriginalID]
           ,[TargetType]
           ,[TargetID]
           ,[TargetIntID]
           ,[Description]
           ,[XMLData])
     VALUES
           (@RelationType
           ,@OriginalID
           ,@TargetType
           ,@TargetID
           ,@TargetIntID
           ,@Description
           ,@XMLData)

SELECT CAST(SCOPE_IDENTITY() AS INT)
";

			// The object's properties feed the named parameters. The scalar that comes back is the
			// identity produced by this INSERT's scope.
			var id = DapperIO.ExecuteScalar<int>(_connection, query, reglaRelation, _transaction);

			reglaRelation.ReglaRelationID = id;
		}
	}
}
