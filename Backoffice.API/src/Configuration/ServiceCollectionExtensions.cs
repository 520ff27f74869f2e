using Backoffice.API.Services;
using Backoffice.Infrastructure.Configuration;  // <-- Necesario WebApiSettings.

namespace Backoffice.API.Configuration;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddCustomServices(
        this IServiceCollection services,
        WebApiSettings webApiSettings)
    {
        // Registrar el servicio HttpContextAccessor
        services.AddHttpContextAccessor();

        // Registrar los servicios publicados por este proyecto (Web API)
        services.AddScoped<IRequestContext, RequestContext>();

        // Configuración de WebApiSettings
        services.AddSingleton(webApiSettings);

        return services;
    }
}
