/*
 * Reads and writes problem rows with Dapper, always on the connection and optional transaction
 * held by the IO base class, so several calls can share one transaction. Insert writes a new
 * Entity row and its Problem row in a single batch and returns the problem with its key set.
 * Problems are read by EntRoleID, by EntityID, or through the ActProblemList link table, which
 * InsertActProblem and DeleteActProblem maintain per act.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Zenmevo.Webfeel.Models;
using Dapper;
using static Zenmevo.Webfeel.Models.Enums;
using Newtonsoft.Json;
using System.Globalization;

namespace Zenmevo.Webfeel.IO
{
	public class ProblemIO : IO
	{
		public ProblemIO(IDbConnection connection, IDbTransaction transaction = null) : base(connection, transaction) { }

		public async Task<Problem> Insert(Problem problem, string user = null)
		{
			if (problem == null) throw new ArgumentNullException(nameof(problem));

			var SqlInsertEntity = @"
INSERT INTO [dbo].[Entity]
           ([EntityID] ,[CreationDate] ,[CreatedBy] ,[ConsolidatedXML])
     VALUES
           (@EntityID, GETDATE(), @User, NULL)
";
			var SqlInsertProblem = @"
INSERT INTO 
	Problem
		(
			[EntityID]
           ,[Description]
           ,[ProblemDateFrom]
           ,[ProblemDateTo]
           ,[EntRoleID]
           ,[ActIDInit]
           ,[ActIDEnd]
           ,[CE_CodeValue]
           ,[CE_ClassCode]
           ,[State]
		)
VALUES
	(
		 @EntityID
		,@Description
		,@ProblemDateFrom
		,@ProblemDateTo
		,@EntRoleID
		,@ActIDInit
		,@ActIDEnd
		,@CE_CodeValue
		,@CE_ClassCode
		,@State
	)";

			// A caller-supplied EntityID is kept; otherwise a new GUID is upper-cased with the
			// invariant culture, so both inserted rows and the returned object share the same key.
			problem.EntityID = problem.EntityID ?? Guid.NewGuid().ToString().ToUpper(System.Globalization.CultureInfo.InvariantCulture);
			// Only the first ten characters of each date string are stored, so a yyyy-MM-dd date
			// followed by a time keeps just the date. A null date stays null, but a non-null
			// string shorter than ten characters makes Substring throw.
			var dateFrom = problem.ProblemDateFrom?.Substring(0, 10);
			var dateTo = problem.ProblemDateTo?.Substring(0, 10);

			// Both statements go out as one command, with the Entity row written first;
			// CreationDate comes from the server clock and CreatedBy from user, which may be null.
			await _connection.ExecuteAsync(SqlInsertEntity + SqlInsertProblem, new {
				problem.EntityID,
				problem.Description,
				ProblemDateFrom = dateFrom,
				ProblemDateTo = dateTo,
				problem.EntRoleID,
				problem.ActIDInit,
				problem.ActIDEnd,
				problem.CE_CodeValue,
				problem.CE_ClassCode,
				problem.State,
				User = user
			}, _transaction).ConfigureAwait(false);

			// The same instance passed in is returned, now carrying the EntityID that was written.
			return problem;
		}

		public async Task<IEnumerable<Problem>> GetAll(int IDPaciente)
		{
			var SqlSelectByID = @"
SELECT 
	[EntityID]
	,[Description]
	,[ProblemDateFrom]
	,[ProblemDateTo]
	,[EntRoleID]
	,[ActIDInit]
	,[ActIDEnd]
	,[CE_CodeValue]
	,[CE_ClassCode]
	,[State]
FROM 
	[Problem]
WHERE
	(EntRoleID = @IDPaciente)";

			// The id is matched against EntRoleID; an unknown id gives an empty sequence.
			return await DapperIO.QueryAsync<Problem>(_connection, SqlSelectByID, new { IDPaciente }, _transaction).ConfigureAwait(false);
		}

		public async Task<Problem> Get(string EntityID)
		{
			var SqlSelectByID = @"
SELECT 
	[EntityID]
	,[Description]
	,[ProblemDateFrom]
	,[ProblemDateTo]
	,[EntRoleID]
	,[ActIDInit]
	,[ActIDEnd]
	,[CE_CodeValue]
	,[CE_ClassCode]
	,[State]
FROM 
	[Problem]
WHERE
	EntityID = @EntityID";

			var res = await DapperIO.QueryAsync<Problem>(_connection, SqlSelectByID, new { EntityID }, _transaction).ConfigureAwait(false);
			// Null when no row has this EntityID; SingleOrDefault throws if more than one does.
			return res.SingleOrDefault();
		}

		/// <summary>
		/// Retorna los problemas asociados a un acto administrativo completo
		/// </summary>
		/// <param name="ActID">Identificador del acto.</param>
		public async Task<IEnumerable<Problem>> GetByAct(string ActID)
		{
			var SqlSelectByIAct = @"
SELECT 
	P.[EntityID]
	,P.[Description]
	,P.[ProblemDateFrom]
	,P.[ProblemDateTo]
	,P.[EntRoleID]
	,P.[ActIDInit]
	,P.[ActIDEnd]
	,P.[CE_CodeValue]
	,P.[CE_ClassCode]
	,P.[State]
FROM 
	[Problem] P
INNER JOIN
	[ActProblemList] APL
ON
	APL.EntityID = P.EntityID
WHERE
	APL.ActID = @ActID";

			// A problem appears once for each link row it has with this act.
			return await DapperIO.QueryAsync<Problem>(_connection, SqlSelectByIAct, new { ActID }, _transaction).ConfigureAwait(false);
		}

		public async Task InsertActProblem(string actID, string entityid)
		{
			var SqlInsert = @"
INSERT INTO 
	[dbo].[ActProblemList]
        (
			[ActID]
           ,[EntityID]
		)
VALUES
	(
		@ActID
		,@EntityID
	)
";
			await _connection.ExecuteAsync(SqlInsert, new { actID, entityid }, _transaction).ConfigureAwait(false);
		}

		public async Task DeleteActProblem(string ActID)
		{
			var SqlDelete = @"
DELETE
	ActProblemList
WHERE
	(
		ActID = @ActID
	)
";
			// Removes every link of the act at once; the Problem rows themselves stay.
			await _connection.ExecuteAsync(SqlDelete, new { ActID }, _transaction).ConfigureAwait(false);
		}
	}
}
