/*
 * Starts the Backoffice API: sets Kestrel limits, loads settings from the JSON files and sets up
 * Serilog. It stops startup when WebApiSettings or its key is missing. It then registers CORS,
 * controllers, Swagger, authentication, app services and a database health check, builds the
 * middleware pipeline and runs.
 */
using Backoffice.API.Configuration;
using Backoffice.API.Health;
using Backoffice.Application.Configuration;
using Backoffice.Infrastructure.Configuration;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Zenmevo.ValdeRix;
using Serilog;
using SerilogLogging.Setup;

public class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.WebHost
            .ConfigureKestrel(options =>
            {
                // 50 * 1024 * 1024 = 52,428,800 bytes per request body.
                options.Limits.MaxRequestBodySize = 50 * 1024 * 1024; // 50 MB
                options.Limits.KeepAliveTimeout = TimeSpan.FromSeconds(120);
            });

        // This configuration reads only the two JSON files, with appsettings.Development.json
        // overriding appsettings.json where both set a key; the CORS section and the options bound
        // below read builder.Configuration instead.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile("appsettings.json")
            .AddJsonFile("appsettings.Development.json", optional: true)
            .Build();

        // Runs before UseSerilog, which is handed Log.Logger as it stands at that point.
        LoggingInitializer.Configure(configuration);
        
        builder.Host.UseSerilog(Log.Logger);

        var webApiSettings = configuration
            .GetSection("WebApiSettings")
            .Get<WebApiSettings>();

        // Throwing here stops the host before anything is built, so authentication is never set up
        // with a missing section or a blank key.
        if (webApiSettings is null || string.IsNullOrWhiteSpace(webApiSettings.SymmetricSecurityKeySecret))
        {
            throw new InvalidOperationException("La configuracion de WebApiSettings no esta completa o falta la clave de seguridad.");
        }

        var connectionFactory = new SqlConnectionFactory(configuration.GetConnectionString("WebfeelHC"));
        var connectionStringSettings = configuration.GetSection("WebfeelSettings").Get<WebfeelSettings>();

        AppConfig.Instance.Set(connectionFactory, "", "BackofficeAPI", connectionStringSettings);


        var corsSection = builder.Configuration.GetSection("Cors");
        // A missing AllowAll reads as false, which leads to the Origins list.
        var corsAllowAll = corsSection.GetValue<bool>("AllowAll");

        builder.Services.AddCors(options =>
        {
            options.AddPolicy("AllowFrontendCors", policy =>
            {
                // Every origin is accepted and echoed back with credentials allowed; the return
                // skips the origin list.
                if (corsAllowAll)
                {
                    policy
                        .SetIsOriginAllowed(_ => true)
                        .AllowAnyHeader()
                        .AllowAnyMethod()
                        .AllowCredentials();
                    return;
                }

                // With no Origins configured the list is empty, so no cross-origin request is
                // allowed.
                var origins = corsSection.GetSection("Origins").Get<string[]>() ?? Array.Empty<string>();
                policy
                    .WithOrigins(origins)
                    .AllowAnyHeader()
                    .AllowAnyMethod()
                    .AllowCredentials();
            });
        });

        builder.Services.AddControllers()
            .AddJsonOptions(o =>
            {
                o.JsonSerializerOptions.PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase;
                o.JsonSerializerOptions.Converters.Add(
                    new System.Text.Json.Serialization.JsonStringEnumConverter());
            });


        builder.Services.AddCustomSwagger();

        builder.Services.Configure<WebApiSettings>(builder.Configuration.GetSection("WebApiSettings"));
        builder.Services.Configure<Backoffice.API.Security.IngestaOptions>(builder.Configuration.GetSection(Backoffice.API.Security.IngestaOptions.SectionName));

        builder.Services.AddCustomAuthentication(webApiSettings);
        builder.Services.AddCustomServices(webApiSettings);
        builder.Services.AddApplication();
        builder.Services.AddInfrastructure(configuration);

        // The name must stay equal to HealthResponseWriter.DatabaseCheckName, or writing the
        // /health response throws.
        builder.Services.AddHealthChecks()
            .AddCheck<WebfeelDatabaseHealthCheck>("database");

        var app = builder.Build();

        // CORS runs before authentication so preflight requests get their headers without a token,
        // and authentication comes before authorization so the user is known when policies run.
        app.UseCors("AllowFrontendCors");
        app.UseSerilogRequestLogging();
        app.UseSwagger();
        app.UseSwaggerUI();
        app.UseHttpsRedirection();
        app.UseStaticFiles();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.MapHealthChecks("/health", new HealthCheckOptions
        {
            ResponseWriter = HealthResponseWriter.WriteAsync,
        }).AllowAnonymous();

        Log.Information("Backoffice API iniciada");

        app.Run();
    }
}
