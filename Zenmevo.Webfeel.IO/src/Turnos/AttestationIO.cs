/*
 * Reads and writes rows of the dbo.Attestation table using the connection and transaction held by
 * the IO base class, so both calls run inside whatever transaction the caller supplied. Lookups go
 * through the DapperIO helper, while inserts call Dapper's ExecuteAsync on the connection
 * directly.
 */
using Dapper;
using Zenmevo.Webfeel.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace Zenmevo.Webfeel.IO.Turnos
{
	public class AttestationIO : IO
	{
		public AttestationIO(IDbConnection connection, IDbTransaction transaction)
			: base(connection, transaction)
		{
		}

		/// <summary>
		/// Rows are filtered on IDAtencion alone.
		/// </summary>
		public async Task<IEnumerable<Attestation>> GetAttestationAsync(string IDAtencion, int? actTypeId = default)
		{
			var str = @"
				SELECT 
				[Attestation].[ID]
				,[Attestation].[IDAtencion]
				,[Attestation].[ActID]
				,[Attestation].[ExternalID]
				FROM [dbo].[Attestation]
				WHERE [Attestation].[IDAtencion] = @IDAtencion
				";

			return await DapperIO.QueryAsync<Attestation>(_connection,str, new { IDAtencion }, _transaction).ConfigureAwait(false);
		}

        public async Task InsertAsync(string IDAtencion, string actID, string relationType)
        {
			var str = @"
				INSERT INTO [dbo].[Attestation]
				([IDAtencion]
				,[ActID]
				,[ExternalID])
				VALUES
				(@IDAtencion
				,@actID
				,@relationType)
				";
			// The relationType argument is stored in the ExternalID column; ID is not supplied
			// here.
			await _connection.ExecuteAsync(str, new { IDAtencion, actID, relationType }, _transaction).ConfigureAwait(false);
        }
    }
}
