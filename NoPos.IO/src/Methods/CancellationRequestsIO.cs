/*
 * Reads and inserts cancellation requests for authorizations through Dapper, on the connection and
 * transaction held by the base IO class. One read loads each request's responses along with it. It
 * does this by multi-mapping a left join and folding the repeated request rows together in a
 * dictionary.
 */
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NoPos.IO.Methods
{       
    public class CancellationRequestsIO : Zenmevo.Webfeel.IO.IO
    {
        public CancellationRequestsIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction) : base(connection, transaction)
        {
        }

        /// <summary>
        /// QuerySingleAsync throws when no row, or more than one row, has this ID.
        /// </summary>
        public async Task<CancellationRequest> Get(int requestID)
        {
            string sql = @"
SELECT [ID]
      ,CAST([UID] AS VARCHAR(100)) AS UID
      ,[AuthorizationID]
      ,[RequestStartTime]
      ,[UserID]
      ,[Observations]
  FROM [dbo].[CancellationRequests]

WHERE ID = @requestID
";
            return await DapperIO.QuerySingleAsync<CancellationRequest>(_connection, sql, new { requestID }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Each joined row yields a fresh request object; the dictionary keeps the first one per ID
        /// and attaches every response to it. A request with two responses arrives as two rows and
        /// comes back as one request holding both. A request with none arrives as one row with null
        /// response columns, so resp is null and its list stays empty.
        /// </summary>
        public async Task<IEnumerable<CancellationRequest>> GetCancellationsByAuthorizationRequest(int authorizationID)
        {
            //requests ya carga las responses en la query
            var requests = new Dictionary<int, CancellationRequest>();

            string sql = @"
SELECT        
	CReq.ID
	,CAST(CReq.UID AS VARCHAR(100)) AS UID
	,CReq.AuthorizationID 
	,CReq.RequestStartTime
	,CReq.UserID
	,CReq.Observations

	,Cres.[CancellationRequestID]
	,Cres.[ID]
	,CAST(Cres.UID AS VARCHAR(100)) AS UID
	,Cres.[ResponseDateTime]
	,Cres.[Success]
	,Cres.[ResponseCode]
	,Cres.[ResponseMessage]
	,Cres.[XMLResponse]
	,Cres.[JSONResponse]
	,Cres.[CancellationControlCode]
FROM            
	CancellationRequests AS CReq 
LEFT OUTER JOIN
	CancellationResponses AS CRes 
ON 
	CRes.CancellationRequestID = CReq.ID
WHERE        
	(CReq.AuthorizationID = @authorizationID)
";

            // splitOn sends every column from CancellationRequestID onward to the response, which
            // is why the second ID and UID land there. Dapper's own return value is discarded, and
            // the dictionary supplies the result.
            await DapperIO.QueryAsync<CancellationRequest, CancellationResponse, CancellationRequest>(_connection, sql,
                (req, resp) =>
                {
                    CancellationRequest cReq;

                        if (!requests.TryGetValue(req.ID, out cReq))
                        {
                            cReq = req;
                            cReq.Responses = new List<CancellationResponse>();
                            requests.Add(cReq.ID, cReq);
                        }

                        if (resp != null)
                        {
                            ((List<CancellationResponse>)cReq.Responses).Add(resp);
                        }
                    return cReq;
                }, new { authorizationID }
                , _transaction, true, "CancellationRequestID").ConfigureAwait(false);

            return requests.Values.ToList();
        }
        
        public async Task<CancellationRequest> Insert(CancellationRequest request)
        {
            if (request == null)
            {
                throw new System.ArgumentNullException(nameof(request));
            }
            string sql = @"
INSERT INTO [dbo].[CancellationRequests]
	([UID]
	,[AuthorizationID]
	,[RequestStartTime]
	,[UserID]
	,[Observations])

OUTPUT INSERTED.ID

VALUES
	(@UID
	,@AuthorizationID
	,@RequestStartTime
	,@UserID
	,@Observations)
";

            // OUTPUT INSERTED.ID returns the new identity, which is written back onto the caller's
            // object before that same object is returned.
            request.ID = await DapperIO.QuerySingleAsync<int>(_connection, sql, request, _transaction).ConfigureAwait(false);
            return request;
        }

    }
}
