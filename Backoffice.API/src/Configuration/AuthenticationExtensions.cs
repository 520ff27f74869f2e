/*
 * Registers JWT bearer authentication as the default scheme, then picks one of two authorization
 * setups based on WebApiSettings.AuthEnabled. Tokens are checked against a symmetric key built
 * from the configured secret, with no issuer or audience checks. The same collection is returned
 * for chaining.
 */
using System.Text;
using Backoffice.Infrastructure.Configuration;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.IdentityModel.Tokens;

namespace Backoffice.API.Configuration;

public static class AuthenticationExtensions
{
    public static IServiceCollection AddCustomAuthentication(
        this IServiceCollection services,
        WebApiSettings webApiSettings)
    {
        services
            .AddAuthentication(x =>
            {
                x.DefaultAuthenticateScheme = JwtBearerDefaults.AuthenticationScheme;
                x.DefaultChallengeScheme = JwtBearerDefaults.AuthenticationScheme;
            })
            .AddJwtBearer(x =>
            {
                x.RequireHttpsMetadata = false;
                x.SaveToken = true;
                // Encoding.ASCII turns each non-ASCII character of the secret into '?', so such
                // characters do not add distinct bytes to the key.
                x.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuerSigningKey = true,
                    IssuerSigningKey = new SymmetricSecurityKey(
                        Encoding.ASCII.GetBytes(
                            webApiSettings.SymmetricSecurityKeySecret)),
                    ValidateIssuer = false,
                    ValidateAudience = false
                };
            });

        // Returning early stops the enabled setup below from also being registered.
        if (!webApiSettings.AuthEnabled)
        {
            // Modo de desarrollo, deshabilita los mecanismos de autorización
            services.AddAuthorization(options =>
            {
                // A bare [Authorize] uses this default policy, whose only requirement always
                // succeeds, so those endpoints accept requests that carry no token.
                options.DefaultPolicy = new AuthorizationPolicyBuilder()
                    .RequireAssertion(_ => true)
                    .Build();

                options.FallbackPolicy = null;
            });

            return services;
        }

        // Mecanismos de autorización habilitados
        services.AddAuthorization(options =>
        {
            // Endpoints with no authorization attributes still require an authenticated user. The
            // default policy keeps its framework setting.
            options.FallbackPolicy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
        });

        return services;
    }
}
