/*
 * Reads the current request's user through IHttpContextAccessor and returns its name and numeric
 * id from claims, or null when there is no request, user or matching claim.
 */
using System.Security.Claims;
using Backoffice.Application.Auditoria;
using Microsoft.AspNetCore.Http;

namespace Backoffice.API.Services
{
    public sealed class RequestContext : IRequestContext
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public RequestContext(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string? GetUsername()
        {
            var user = _httpContextAccessor.HttpContext?.User;
            var nombre = user?.FindFirstValue(ClaimTypes.Name);
            // A blank standard name claim falls back to "unique_name".
            return string.IsNullOrWhiteSpace(nombre) ? user?.FindFirstValue("unique_name") : nombre;
        }

        public string? GetActorUsername() => AuditoriaActores.Normalizar(GetUsername());

        public long? GetUserId()
        {
            var valor = _httpContextAccessor.HttpContext?.User
                ?.FindFirstValue(ClaimTypes.NameIdentifier)
                ?? _httpContextAccessor.HttpContext?.User?.FindFirstValue("sub");

            // Falls back to "sub" only when the NameIdentifier claim is absent; a value like "42"
            // gives 42, while "abc" or an empty value gives null.
            return long.TryParse(valor, out var userId) ? userId : null;
        }
    }
}
