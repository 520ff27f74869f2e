/*
 * Settings read under SectionName: an on/off switch that defaults to false, a server URI, login
 * and Basic auth credentials, a JWT secret, and a request timeout in seconds that defaults to 60.
 */
using System.ComponentModel.DataAnnotations;

namespace Backoffice.Infrastructure.Sisa;

public sealed class SisaEgesOptions
{
    public const string SectionName = "SisaEgesValidation";

    public bool Enabled { get; set; }
    public string HLServerUri { get; set; } = "http://203.0.113.10/HLServerWebApi";
    public string Username { get; set; } = "service_api_user";
    public string Password { get; set; } = "CHANGE_ME_PASSWORD";
    public string JwtSecret { get; set; } = "CHANGE_ME_JWT_SECRET";
    public string BasicAuthUser { get; set; } = "service_api_user";
    public string BasicAuthPassword { get; set; } = "CHANGE_ME_PASSWORD";
    public int TimeoutSeconds { get; set; } = 60;
}
