/*
 * Serves an anonymous GET at api/health that probes the webfeelHC SQL Server database and reports
 * API and database status as camel-cased JSON. Get awaits CheckDatabase, which opens a connection
 * with a 5-second connect timeout, runs SELECT 1 and times the attempt with a stopwatch. Any
 * exception in the check is logged and turned into an Unhealthy result rather than propagating.
 * The top-level status follows the database status alone and maps to 200 or 503. HealthReport,
 * ApiHealth and DatabaseHealth are the plain shapes serialized into the body.
 */
using log4net;
using Newtonsoft.Json.Serialization;
using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;

namespace Zenmevo.PrestadoresAPI.Controllers.Health
{
    /// <summary>
    /// Endpoint publico para monitoreo.
    /// Responde 200 si la API y la base webfeelHC estan disponibles, 503 si alguna falla.
    /// </summary>
    [AllowAnonymous]
    [RoutePrefix("api/health")]
    public class HealthController : ApiController
    {
        private const string Healthy = "Healthy";
        private const string Unhealthy = "Unhealthy";
        /// <summary>
        /// Applied both to opening the connection and to running the query.
        /// </summary>
        private const int DbTimeoutSeconds = 5;
        private static readonly ILog log = LogManager.GetLogger(typeof(HealthController));

        /// <summary>
        /// Shared formatter that emits camelCase names and omits null values, so the Error field is
        /// absent from the body when the database check succeeds.
        /// </summary>
        private static readonly JsonMediaTypeFormatter JsonFormatter = new JsonMediaTypeFormatter
        {
            SerializerSettings =
            {
                ContractResolver = new CamelCasePropertyNamesContractResolver(),
                NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
            }
        };

        [HttpGet]
        [Route("")]
        public async Task<HttpResponseMessage> Get()
        {
            DatabaseHealth db = await CheckDatabase();

            // The API section is always reported Healthy, so only the database result decides
            // between 200 and 503.
            string status = (db.Status == Healthy) ? Healthy : Unhealthy;
            HttpStatusCode httpStatus = (status == Healthy) ? HttpStatusCode.OK : HttpStatusCode.ServiceUnavailable;

            // Version is the file version of the executing assembly, read from its file on disk on
            // every request.
            HealthReport report = new HealthReport
            {
                Status = status,
                Timestamp = DateTimeOffset.Now,
                Api = new ApiHealth
                {
                    Status = Healthy,
                    Version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion
                },
                Database = db
            };

            return Request.CreateResponse(httpStatus, report, JsonFormatter);
        }

        private static async Task<DatabaseHealth> CheckDatabase()
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // A missing webfeelHC entry makes this line throw, and the catch below reports
                // that as Unhealthy like any other connection failure.
                var builder = new SqlConnectionStringBuilder(System.Configuration.ConfigurationManager.ConnectionStrings["webfeelHC"].ConnectionString)
                {
                    ConnectTimeout = DbTimeoutSeconds
                };

                using (SqlConnection connection = new SqlConnection(builder.ConnectionString))
                using (SqlCommand command = new SqlCommand("SELECT 1", connection) { CommandTimeout = DbTimeoutSeconds })
                {
                    await connection.OpenAsync();
                    await command.ExecuteScalarAsync();
                }

                // LatencyMs spans building the connection string, opening and the query.
                return new DatabaseHealth
                {
                    Status = Healthy,
                    LatencyMs = stopwatch.ElapsedMilliseconds
                };
            }
            catch (Exception ex)
            {
                // Exception details go only to the log; the response carries a fixed generic
                // message.
                log.Error("Healthcheck: la base webfeelHC no responde", ex);
                return new DatabaseHealth
                {
                    Status = Unhealthy,
                    LatencyMs = stopwatch.ElapsedMilliseconds,
                    Error = "No se pudo conectar a la base de datos"
                };
            }
        }
    }

    public class HealthReport
    {
        public string Status { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public ApiHealth Api { get; set; }
        public DatabaseHealth Database { get; set; }
    }

    public class ApiHealth
    {
        public string Status { get; set; }
        public string Version { get; set; }
    }

    public class DatabaseHealth
    {
        public string Status { get; set; }
        /// <summary>
        /// On failure this still holds the time spent before the exception.
        /// </summary>
        public long LatencyMs { get; set; }
        public string Error { get; set; }
    }
}
