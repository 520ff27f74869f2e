/*
 * Options bound from the EmailSender section. ToEmailSenderConfig turns them into the messaging
 * library's config with the host address and credentials.
 */
using Zenmevo.ValdeRix.Messaging;
using Zenmevo.Webfeel.Models.Net;
using Zenmevo.Webfeel.Models.Security;
namespace Backoffice.Infrastructure.Email;

public sealed class EmailSenderOptions
{
    public static string SectionName = "EmailSender";

    public string HostUrl { get; set; } = "";
    public int HostPort { get; set; } = 0;
    public bool HostSSL { get; set; } = true;

    public string User { get; set; } = "";
    public string UrlClienteReset { get; set; } = "";
    public string Pass { get; set; } = "";
    public string Remitente { get; set; } = "";

    /// <summary>
    /// UrlClienteReset and Remitente are not copied. If the section is missing, HostPort 0 and the
    /// empty strings pass through unchanged.
    /// </summary>
    public EmailSenderConfig ToEmailSenderConfig() => new()
    {
        Host = new HostAddress
        {
            URL = HostUrl,
            Port = HostPort,
            SSL = HostSSL
        },
        Credenciales = new Credential
        {
            User = User,
            Pass = Pass,
        }
    };


}
