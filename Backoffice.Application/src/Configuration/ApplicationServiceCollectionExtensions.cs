/*
 * Registers the application-layer services with the dependency injection container, so a host
 * wires them all through one AddApplication call. Each service is scoped: one instance is shared
 * within a scope, which lets ProfesionalService receive the AuditoriaService of its own scope.
 */
using Backoffice.Application.Auth;
using Backoffice.Application.Auditoria;
using Backoffice.Application.Catalogos;
using Backoffice.Application.Usuarios;
using Backoffice.Application.AutoRegistros;
using Backoffice.Application.Profesionales;
using Backoffice.Application.Protocolos;
using Microsoft.Extensions.DependencyInjection;

namespace Backoffice.Application.Configuration;

public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection so the call can be chained with other registrations.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        services.AddScoped<UserAuthenticator>();
        services.AddScoped<AuditoriaService>();
        services.AddScoped<UsuarioService>();
        services.AddScoped<AutoRegistroService>();
        services.AddScoped<ProfesionalService>();
        services.AddScoped<CatalogosService>();
        services.AddScoped<ProtocoloService>();

        return services;
    }
}
