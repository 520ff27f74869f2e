/*
 * Lists authorization requests, each joined with its response and any cancellation request and
 * cancellation response, filtered by a criteria object. Query builds one SQL text from a fixed
 * SELECT plus a WHERE clause that GetClausulaWhere assembles from whichever criteria fields are
 * set. It then runs that text through DapperIO with the criteria as the parameter object, so
 * placeholders such as @SiteID bind to criteria properties by name. The connection and optional
 * transaction come from the base IO class.
 */
using Dapper;
using Zenmevo.NoPos.Models.Operation;
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.IO;
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;

namespace NoPos.IO.Methods
{
    public class RequestsQueryIO : Zenmevo.Webfeel.IO.IO
    {

        public RequestsQueryIO(IDbConnection connection, IDbTransaction transaction = null)
            :base(connection, transaction)
        {
        }

        public async Task<IEnumerable<RequestView>> Query(QueryCriteria criteria)
        {
            // The check has to come first, because GetClausulaWhere reads criteria fields without
            // testing criteria itself.
            if (criteria == null) throw new ArgumentNullException(nameof(criteria));
            // Aliases rename columns so Dapper can map them onto RequestView properties by name,
            // and UIDs are cast to strings. The LEFT JOINs keep requests that have no response. A
            // request with several cancellation requests comes back once per cancellation row.
            string sql = @"
SELECT 
[Requests].[ID]						[RequestID]
,cast([Requests].[UID] as varchar(50))	[RequestUID]
,[Requests].[RequestType]
,[Requests].[RequestStartTime]
,[Requests].[UserID]
,[Requests].[ProviderID]
,[Requests].[ProviderDescription]
,[Requests].[ProviderExternalCode]
,[Requests].[PatientID]
,[Requests].[PatientName]
,[Requests].[HealthCoverageID]
,[Requests].[HealthCoverageDescription]
,[Requests].[HealthCoverageExternalCode]
,[Requests].[HealthPlanID]
,[Requests].[HealthPlanDescription]
,[Requests].[HealthPlanExternalCode]
,[Requests].[AffiliateNumber]
,[Requests].[EffectorID]
,[Requests].[EffectorDescription]
,[Requests].[EffectorExternalCode]
,[Requests].[MedicalSpecialityID]
,[Requests].[MedicalSpecialityDescription]
,[Requests].[MedicalSpecialityExternalCode]
,[Requests].[MedicalPracticeID]
,[Requests].[MedicalPracticeDescription]
,[Requests].[MedicalPracticeExternalCode]
,[Requests].[Quantity]				[RequestedQuantity]
,[Requests].[Observations]			[RequestObservations]

,[Responses].[ID]						[ResponseID]
,cast([Responses].[UID] as varchar(50))	[ResponseUID]
,[Responses].[ResponseDateTime]
,[Responses].[Success]
,[Responses].[ResponseCode]
,[Responses].[ResponseMessage]
,[Responses].[IsAuthorized]
,[Responses].[AuthorizedQuantity]
,[Responses].[AuthorizationControlCode]
,[Responses].[CondIVA]
,[crq].ID							CancellationRequestID
,[crq].RequestStartTime				CancellationRequestDateTime
,[cre].ID							CancellationResponseID
,[cre].Success						CancellationResponseSuccess
,[cre].ResponseDateTime				CancellationResponseDateTime

FROM [dbo].[AuthorizationRequests] AS [Requests]
LEFT JOIN 
[dbo].[AuthorizationResponses] AS [Responses]
ON Requests.ID = Responses.RequestID
LEFT JOIN [CancellationRequests] AS crq
ON crq.AuthorizationID = Requests.ID
LEFT JOIN [CancellationResponses] AS cre
ON cre.CancellationRequestID = crq.ID

" + GetClausulaWhere(criteria) + @"
";

            // For IN conditions Dapper expands an enumerable property such as SiteIDs into a list
            // of parameters.
            return await DapperIO.QueryAsync<RequestView>(_connection, sql, criteria, _transaction).ConfigureAwait(false);

        }

        private static string GetClausulaWhere(QueryCriteria criteria)
        {
            var lista = new List<string>();
            if (criteria.RequestType != null)
            {
                // The test is on RequestType, but the bound value is the RequestTypeDB property,
                // so criteria must expose both.
                lista.Add("[Requests].RequestType = @RequestTypeDB");
            }           

            if (criteria.SiteID != null)
            {
                lista.Add("[Requests].SiteID = @SiteID");
            }

            // SiteID and SiteIDs can both be set, and both conditions then apply; SiteID 3 with
            // SiteIDs [1, 2] matches nothing. ProviderIDs and EffectorIDs work the same way.
            if (criteria.SiteIDs != null)
            {
                lista.Add("[Requests].SiteID IN @SiteIDs");
            }
            // Both date bounds are inclusive.
            if (criteria.DateFrom != null)
            {
                lista.Add("[Requests].RequestStartTime >= @DateFrom");
            }
            if (criteria.DateTo != null)
            {
                lista.Add("[Requests].RequestStartTime <= @DateTo");
            }

            // These conditions test columns of the left-joined response, so requests without a
            // response match only PENDING.
            if(criteria.Status != null)
            {
                // A Status value with no case here adds no condition.
                switch(criteria.Status)
                {
                    case Status.APPROVED:
                        lista.Add("([Responses].[Success] = 1 AND [Responses].[IsAuthorized] = 1)");
                        break;
                    case Status.REJECTED:
                        // REJECTED needs a successful response that was not authorized, while
                        // ERROR matches any failed response whatever IsAuthorized holds.
                        lista.Add("([Responses].[Success] = 1 AND [Responses].[IsAuthorized] = 0)");
                        break;
                    case Status.ERROR:
                        lista.Add("([Responses].[Success] = 0)");
                        break;
                    case Status.PENDING:
                        lista.Add("[Responses].[ID] IS NULL");
                        break;
                }
                
            }

            if (criteria.HealthCoverageID != null)
            {
                lista.Add("[Requests].HealthCoverageID = @HealthCoverageID");
            }

            if (criteria.ProviderID != null)
            {
                lista.Add("[Requests].ProviderID = @ProviderID");
            }

            if (criteria.ProviderIDs != null)
            {
                lista.Add("[Requests].ProviderID IN @ProviderIDs");
            }

            if (criteria.EffectorID != null)
            {
                lista.Add("[Requests].EffectorID = @EffectorID");
            }

            if (criteria.EffectorIDs != null)
            {
                lista.Add("[Requests].EffectorID IN @EffectorIDs");
            }

            if (criteria.PatientID != null)
            {
                lista.Add("[Requests].PatientID = @PatientID");
            }



            // With no criteria set the result is an empty string, and Query returns every request.
            if (lista.Count > 0)
            {
                // Each condition is a fixed string with named parameters, so criteria values never
                // enter the SQL text.
                return "WHERE " + string.Join(" AND ", lista);
            }
            return "";
        }
    }
}
