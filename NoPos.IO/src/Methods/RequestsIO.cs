/*
 * Stores authorization requests, their per-practice lines and their XML payload. Insert builds its
 * INSERT text in pieces: a plain BaseRequest writes the shared columns, and an
 * AuthorizationRequest also writes the site, effector, speciality and practice columns. The
 * practice lines and Update refer to the stored row through a RequestID property.
 */
using Zenmevo.Webfeel.Models.Claims;
using Zenmevo.Webfeel.IO;
using System;
using System.Threading.Tasks;

namespace NoPos.IO.Methods
{
    public class RequestsIO : Zenmevo.Webfeel.IO.IO
    {
        public RequestsIO(System.Data.IDbConnection connection, System.Data.IDbTransaction transaction) : base(connection, transaction)
        {
        }

        /// <summary>
        /// QuerySingleOrDefaultAsync returns null for an unknown ID instead of throwing.
        /// </summary>
        public async Task<AuthorizationRequest> Get(int requestID)
        {
            string sql = @"
SELECT [ID]
      ,[UID]
      ,[RequestType]
      ,[RequestStartTime]
      ,[UserID]
      ,[ProviderID]
      ,[ProviderDescription]
      ,[ProviderExternalCode]
      ,[PatientID]
      ,[PatientName]
      ,[HealthCoverageID]
      ,[HealthCoverageDescription]
      ,[HealthCoverageExternalCode]
      ,[HealthPlanID]
      ,[HealthPlanDescription]
      ,[HealthPlanExternalCode]
      ,[AffiliateNumber]
      ,[SiteID]
      ,[SiteDescription]
      ,[SiteExternalCode]
      ,[EffectorID]
      ,[EffectorDescription]
      ,[EffectorExternalCode]
      ,[MedicalSpecialityID]
      ,[MedicalSpecialityDescription]
      ,[MedicalSpecialityExternalCode]
      ,[MedicalPracticeID]
      ,[MedicalPracticeDescription]
      ,[MedicalPracticeExternalCode]
      ,[Quantity]
      ,[Observations]
  FROM [dbo].[AuthorizationRequests]
WHERE ID = @requestID
";
            return await DapperIO.QuerySingleOrDefaultAsync<AuthorizationRequest>(_connection, sql, new { requestID }, _transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// The column list and the VALUES list are appended in the same order and under the same
        /// type test, so an edit to one must be mirrored in the other. A BaseRequest writes 18
        /// columns and an AuthorizationRequest writes 31. Parameter names are read as properties of
        /// request, including RequestUID and RequestTypeDB, which feed the UID and RequestType
        /// columns.
        /// </summary>
        public async Task<BaseRequest> Insert(BaseRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            string sql = @"
INSERT INTO [dbo].[AuthorizationRequests]
    ([UID]
    ,[RequestType]
    ,[RequestStartTime]
    ,[UserID]
    ,[ProviderID]
    ,[ProviderDescription]
    ,[ProviderExternalCode]
    ,[PatientID]
    ,[PatientName]
    ,[HealthCoverageID]
    ,[HealthCoverageDescription]
    ,[HealthCoverageExternalCode]
    ,[HealthPlanID]
    ,[HealthPlanDescription]
    ,[HealthPlanExternalCode]
    ,[AffiliateNumber]
    
";
            // This test and the one before the VALUES part must agree. If only one list grew, SQL
            // Server would reject the insert because the column and value counts differ.
            if (request is AuthorizationRequest)
            {
                sql += @"
    ,[SiteID]
    ,[SiteDescription]
    ,[SiteExternalCode]
    ,[EffectorID]
    ,[EffectorDescription]
    ,[EffectorExternalCode]
    ,[MedicalSpecialityID]
    ,[MedicalSpecialityDescription]
    ,[MedicalSpecialityExternalCode]
    ,[MedicalPracticeID]
    ,[MedicalPracticeDescription]
    ,[MedicalPracticeExternalCode]
    ,[Quantity]
";
            }
            sql += @"
    ,[Observations]
    ,[XMLRequest])


OUTPUT INSERTED.ID

VALUES
    (@RequestUID
    ,@RequestTypeDB
    ,@RequestStartTime
    ,@UserID
    ,@ProviderID
    ,@ProviderDescription
    ,@ProviderExternalCode
    ,@PatientID
    ,@PatientName
    ,@HealthCoverageID
    ,@HealthCoverageDescription
    ,@HealthCoverageExternalCode
    ,@HealthPlanID
    ,@HealthPlanDescription
    ,@HealthPlanExternalCode
    ,@AffiliateNumber
";

            if (request is AuthorizationRequest)
            {
                sql += @"
    ,@SiteID
    ,@SiteDescription
    ,@SiteExternalCode
    ,@EffectorID
    ,@EffectorDescription
    ,@EffectorExternalCode
    ,@MedicalSpecialityID
    ,@MedicalSpecialityDescription
    ,@MedicalSpecialityExternalCode
    ,@MedicalPracticeID
    ,@MedicalPracticeDescription
    ,@MedicalPracticeExternalCode
    ,@Quantity
";
            }
            sql += @"
    ,@Observations
    ,@XMLRequest)

";
            // OUTPUT INSERTED.ID gives the new row's identity, which is stored in RequestID on the
            // same object.
            request.RequestID = await DapperIO.QuerySingleAsync<int>(_connection, sql, request, _transaction).ConfigureAwait(false);
            return request;
        }

        /// <summary>
        /// Writes one practice line. The external code column is fed from the ExternalID property.
        /// The identity comes back through SELECT scope_identity, cast to INT so ExecuteScalar can
        /// convert it to int.
        /// </summary>
        public async Task<AuthorizationPracticesRequest> InsertMedicalPracticesRequest(AuthorizationPracticesRequest request)
        {
            string sql = @"
INSERT INTO AuthorizationPracticesRequest
      ([RequestID]
    ,[SetID]
    ,[MedicalPracticeID]
    ,[MedicalPracticeExternalCode]
    ,[MedicalPracticeDescription]
    ,[Quantity])
VALUES
    (
    @RequestID
    ,@SetID
    ,@MedicalPracticeID
    ,@ExternalID
    ,@MedicalPracticeDescription
    ,@Quantity
    )

SELECT CAST(scope_identity() AS INT)
";

            request.ID = await DapperIO.ExecuteScalarAsync<int>(_connection, sql, request, _transaction).ConfigureAwait(false);
            return request;
        }

        /// <summary>
        /// Runs synchronously and rewrites only XMLRequest on the row whose ID equals
        /// Request.RequestID. An unknown ID updates nothing and raises no error.
        /// </summary>
        public void Update(BaseRequest Request)
        {
            string sql = @"
UPDATE [dbo].[AuthorizationRequests]
  SET [XMLRequest] = @XMLRequest
  WHERE ID = @RequestID
";
            DapperIO.Execute(_connection, sql, Request, _transaction);
        }

    }
}
