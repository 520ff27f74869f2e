using System.Security.Cryptography;
using System.Text;
using Backoffice.Domain.Common.Primitives;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Backoffice.API.Security
{
    /// <summary>
    /// Atributo de accion que exige una API key fija y compartida.
    /// Se resuelve contra <see cref="IngestaOptions.ApiKey"/> en tiempo de ejecucion (sin
    /// inyeccion de constructor), por lo que el valor puede vivir en configuracion, variables de
    /// entorno o user-secrets sin recompilar.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class ApiKeyAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public const string HeaderName = "X-Api-Key";

        public Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            // IOptions caches the value for the life of the process, so a changed key takes effect
            // only after a restart.
            var opciones = context.HttpContext.RequestServices
                .GetRequiredService<IOptions<IngestaOptions>>()
                .Value;

            // With no key configured, every request is rejected with 500 and the endpoint is not
            // left open.
            if (string.IsNullOrWhiteSpace(opciones.ApiKey))
            {
                context.Result = Problem(
                    ErrorType.Failure,
                    "Ingesta.ApiKeyNoConfigurada",
                    "La API key de ingesta no esta configurada en el servidor (Ingesta:ApiKey).");
                return Task.CompletedTask;
            }

            // A missing or blank header gives 401. A wrong key gives 403.
            if (!context.HttpContext.Request.Headers.TryGetValue(HeaderName, out var recibida)
                || string.IsNullOrWhiteSpace(recibida))
            {
                context.Result = Problem(
                    ErrorType.Unauthorized,
                    "Ingesta.ApiKeyFaltante",
                    $"Falta el header '{HeaderName}'.");
                return Task.CompletedTask;
            }

            // StringValues.ToString joins repeated headers with commas, so sending the header
            // twice never matches a single key.
            if (!FixedTimeEquals(recibida.ToString(), opciones.ApiKey))
            {
                // 403 (Forbidden) cuando la API key viene pero no vale.
                context.Result = Problem(
                    ErrorType.Forbidden,
                    "Ingesta.ApiKeyInvalida",
                    "La API key provista es invalida.",
                    statusCode: StatusCodes.Status403Forbidden);
                return Task.CompletedTask;
            }

            // Result stays null, which lets the request continue to the action.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Comparacion a tiempo constante (no se detiene en el primer byte distinto) para no
        /// filtrar informacion del secreto por medicion de tiempos.
        /// </summary>
        private static bool FixedTimeEquals(string a, string b)
        {
            // Different byte lengths always compare as unequal.
            var bytesA = Encoding.UTF8.GetBytes(a);
            var bytesB = Encoding.UTF8.GetBytes(b);
            return CryptographicOperations.FixedTimeEquals(bytesA, bytesB);
        }

        private static ObjectResult Problem(
            ErrorType type,
            string code,
            string detail,
            int? statusCode = null)
        {
            // Only Unauthorized maps to 401 by default. Every other type maps to 500, so 403 has
            // to be passed explicitly.
            var status = statusCode ?? (type == ErrorType.Unauthorized ? StatusCodes.Status401Unauthorized : StatusCodes.Status500InternalServerError);
            var problem = new ProblemDetails
            {
                // El Title es el Code: el cliente identifica el error por codigo estable,
                // no por texto.
                Title = code,
                Detail = detail,
                Status = status,
            };

            return new ObjectResult(problem) { StatusCode = status };
        }
    }
}
