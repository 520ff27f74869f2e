/*
 * Web API auth settings: the secret must be set at construction, and the lifetime defaults to 480
 * minutes.
 */
namespace Backoffice.Infrastructure.Configuration;

public class WebApiSettings
{
    public required string SymmetricSecurityKeySecret { get; init; }
    public bool AuthEnabled { get; set; } = true;
    public int TokenLifetimeMinutes { get; set; } = 480; // 8 horas
}
