using Backoffice.API.Security;
using Microsoft.OpenApi;

namespace Backoffice.API.Configuration;

public static class SwaggerExtensions
{
    private const string BearerSchemeName = "Bearer";

    /// <summary>
    /// Swagger document with the two ways in: the JWT from POST /auth/login as a Bearer token, and
    /// the X-Api-Key header of the server-to-server ingestion. Either one is offered for every
    /// operation; the endpoints themselves decide which one applies.
    /// </summary>
    public static IServiceCollection AddCustomSwagger(this IServiceCollection services)
    {
        services.AddSwaggerGen(options =>
        {
            options.AddSecurityDefinition(BearerSchemeName, new OpenApiSecurityScheme
            {
                Type = SecuritySchemeType.Http,
                Scheme = "bearer",
                BearerFormat = "JWT",
                Description = "Token devuelto por POST /auth/login."
            });

            options.AddSecurityDefinition(ApiKeyAttribute.HeaderName, new OpenApiSecurityScheme
            {
                Type = SecuritySchemeType.ApiKey,
                In = ParameterLocation.Header,
                Name = ApiKeyAttribute.HeaderName,
                Description = "API key de ingesta (Ingesta:ApiKey)."
            });

            options.AddSecurityRequirement(document => new OpenApiSecurityRequirement
            {
                [new OpenApiSecuritySchemeReference(BearerSchemeName, document)] = []
            });
            options.AddSecurityRequirement(document => new OpenApiSecurityRequirement
            {
                [new OpenApiSecuritySchemeReference(ApiKeyAttribute.HeaderName, document)] = []
            });
        });

        return services;
    }
}
