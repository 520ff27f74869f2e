/*
 * Reads one cancellation response by ID and inserts new ones, storing the generated identity on
 * the object passed in.
 */
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.IO;
using System.Threading.Tasks;

namespace NoPos.IO.Methods
{
    public class CancellationResponsesIO : Zenmevo.Webfeel.IO.IO
    {
        public CancellationResponsesIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction) : base(connection, transaction)
        {
        }

        /// <summary>
        /// QuerySingleAsync throws unless exactly one row matches.
        /// </summary>
        public async Task<CancellationResponse> Get(int responseID)
        {
            string sql = @"
SELECT [ID]
      ,[UID]
      ,[ResponseDateTime]
      ,[CancellationRequestID]
      ,[Success]
      ,[ResponseCode]
      ,[ResponseMessage]
      ,[XMLResponse]
      ,[JSONResponse]
  FROM [dbo].[CancellationResponses]

WHERE ID = @responseID
";
            return await DapperIO.QuerySingleAsync<CancellationResponse>(_connection, sql, new { responseID }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Dapper binds each @ name to the property of the same name on response, so renaming a
        /// property breaks the insert. OUTPUT INSERTED.ID returns the identity given to the new
        /// row, and it is written into response.ID.
        /// </summary>
        public async Task<CancellationResponse> Insert(CancellationResponse response)
        {
            if (response == null)
            {
                throw new System.ArgumentNullException(nameof(response));
            }
            string sql = @"
INSERT INTO [dbo].[CancellationResponses]
	([UID]
	,[ResponseDateTime]
	,[CancellationRequestID]
	,[Success]
	,[ResponseCode]
	,[ResponseMessage]
	,[XMLResponse]
	,[JSONResponse]
	,[CancellationControlCode])

OUTPUT INSERTED.ID

VALUES
	(@UID
	,@ResponseDateTime
	,@CancellationRequestID
	,@Success
	,@ResponseCode
	,@ResponseMessage
	,@XMLResponse
	,@JSONResponse
	,@CancellationControlCode)
";

            response.ID = await DapperIO.QuerySingleAsync<int>(_connection, sql, response, _transaction).ConfigureAwait(false);
            return response;
        }

    }
}
