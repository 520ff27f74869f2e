/*
 * Registers the infrastructure services in the DI container. It reads the WebfeelHC connection
 * string, binds the option sections and registers the security singletons, the scoped repositories
 * and the typed HTTP clients. The SisaEgesValidation:Enabled flag decides whether the real SISA
 * validator and its HTTP client are registered, or only the stub. The method returns the same
 * collection so that calls can be chained.
 */
using Backoffice.Application.Abstractions.Protocolos;
using Backoffice.Application.Abstractions.Repositories;
using Backoffice.Application.Abstractions.Security;
using Backoffice.Application.AutoRegistros;
using Backoffice.Infrastructure.Data;
using Backoffice.Infrastructure.Email;
using Backoffice.Infrastructure.Protocolos;
using Backoffice.Infrastructure.Repositories;
using Backoffice.Infrastructure.Security;
using Backoffice.Application.Auditoria;
using Backoffice.Infrastructure.Exportacion;
using Backoffice.Infrastructure.Observabilidad;
using Backoffice.Infrastructure.Sisa;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Backoffice.Infrastructure.Configuration;

public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddInfrastructure(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // This is read at registration time, so a missing connection string stops startup instead
        // of failing on the first query.
        var webfeelHcConnectionString = configuration.GetConnectionString("WebfeelHC")
            ?? throw new InvalidOperationException("Falta la connection string 'WebfeelHC'.");

        // Webfeel SQL Factory
        services.AddScoped<IDbConnectionFactory>(_ => new SqlConnectionFactory(webfeelHcConnectionString));

        services.Configure<RegistroOptions>(configuration.GetSection(RegistroOptions.SectionName));

        // Seguridad
        services.AddSingleton<IPasswordHasher, PasswordHasherAdapter>();
        services.AddSingleton<IWebfeelPasswordHasher, WebfeelPasswordHasher>();
        services.AddSingleton<IJwtTokenService, JwtTokenService>();

        // Repositorios
        services.AddScoped<IBackofficeUserRepository, BackofficeUserRepository>();
        services.AddScoped<IAutoRegistroRepository, AutoRegistroRepository>();
        services.AddScoped<IAuditoriaRepository, AuditoriaRepository>();
        services.AddScoped<IAuditoriaExcelExporter, AuditoriaExcelExporter>();

        // Observabilidad
        services.AddSingleton<IAuditoriaMetricas, AuditoriaMetricas>();
        services.AddScoped<IProfesionalRepository, ProfesionalRepository>();
        services.AddScoped<IEspecialidadRepository, EspecialidadRepository>();

        // Hub de Interoperabilidad SISA (datos.gob.ar) — feature flag SisaEgesValidation:Enabled
        // Default apagado. Con la flag off, el handler usa el stub de Application (no llama a SISA).
        services.Configure<SisaEgesOptions>(configuration.GetSection("SisaEgesValidation"));

        // The flag is on only when the value parses as a boolean and equals true. A missing value,
        // an empty value or text such as "1" or "yes" leaves it off.
        var sisaEnabled = bool.TryParse(configuration["SisaEgesValidation:Enabled"], out var on) && on;
        if (sisaEnabled)
        {
            // This typed client is registered only when the flag is on.
            services.AddHttpClient<HubInteroperabilidadClient>();
            services.AddScoped<ISisaEgesValidator, RealSisaEgesValidator>();
        }
        else
        {
            services.AddScoped<ISisaEgesValidator, StubSisaEgesValidator>();
        }

        // HTTP client para Protocolos API
        // Its routes are relative to ProtocolosApi:BaseUrl.
        var protocolosBaseUrl = configuration["ProtocolosApi:BaseUrl"];
        services.AddHttpClient<IProtocoloClient, ProtocoloClient>(client =>
            client.BaseAddress = new Uri(protocolosBaseUrl!.TrimEnd('/') + "/"));

        // Email — Options + Calvevia.
        services.Configure<EmailSenderOptions>(
            configuration.GetSection(EmailSenderOptions.SectionName));

        // Typed client: CalveviaEmailSender is created transient, with an HttpClient supplied by
        // the factory.
        services.AddHttpClient<IEmailSender, CalveviaEmailSender>();

        return services;
    }
}
