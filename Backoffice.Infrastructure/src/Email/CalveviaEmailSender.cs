/*
 * Builds the HTML bodies of the account-state and password-reset mails and passes them to
 * EnviarAsync, their single send path. EnviarAsync runs the send on a thread-pool task, logs any
 * exception and reports false instead of throwing; the state mail discards that flag while the
 * reset mail returns it. Every piece of text placed in a body is HTML-encoded first.
 */
using System.Net;
using Backoffice.Application.Abstractions.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Zenmevo.ValdeRix.Messaging;
using Zenmevo.Webfeel.Models.Messaging;

namespace Backoffice.Infrastructure.Email;

/// <summary>
/// Sends the professionals' mails over SMTP with Zenmevo's <see cref="EmailSender"/>, configured by
/// the EmailSender section. A failed send is logged and never thrown, because it happens after the
/// data was saved.
/// </summary>
public sealed class CalveviaEmailSender : IEmailSender
{
    /// <summary>
    /// Source of the SMTP settings, the sender and the reset link base.
    /// </summary>
    private readonly EmailSenderOptions _options;
    private readonly ILogger<CalveviaEmailSender> _logger;

    /// <summary>
    /// The HttpClient comes from the typed-client registration; the mails go out over SMTP, so it
    /// is not used.
    /// </summary>
    public CalveviaEmailSender(
        HttpClient httpClient,
        IOptions<EmailSenderOptions> options,
        ILogger<CalveviaEmailSender> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    public async Task EnviarEstadoCuentaAsync(
        string nombres,
        string apellidos,
        IReadOnlyList<string> destinatarios,
        EstadoCuentaMail estado,
        string? motivo,
        CancellationToken ct = default)
    {
        // No address is not a failure: it is logged at information level and nothing is sent.
        if (destinatarios.Count == 0)
        {
            _logger.LogInformation("Mail de estado {Estado} no enviado: {Apellidos}, {Nombres} no tiene email.", estado, apellidos, nombres);
            return;
        }

        // Anything other than Aprobado or Rechazado, EnRevision included, gets the
        // received-in-review text.
        var (asunto, texto) = estado switch
        {
            EstadoCuentaMail.Aprobado => ("Registro aprobado",
                "Su registro fue aprobado. Ya puede ingresar con su email y la clave que eligió."),
            EstadoCuentaMail.Rechazado => ("Registro rechazado",
                "Su solicitud de registro fue rechazada."),
            _ => ("Solicitud de registro recibida",
                "Recibimos su solicitud de registro. Quedó en revisión y le avisaremos por este medio cuando se resuelva.")
        };

        var cuerpo = $"<p>{Html(apellidos)}, {Html(nombres)}:</p><p>{Html(texto)}</p>";
        // The reason is added only for a rejection and only when it is not blank.
        if (estado == EstadoCuentaMail.Rechazado && !string.IsNullOrWhiteSpace(motivo))
        {
            cuerpo += $"<p>Motivo: {Html(motivo)}</p>";
        }

        // The flag from EnviarAsync is dropped, so a failed state mail only shows in the log.
        await EnviarAsync(destinatarios, asunto, cuerpo);
    }

    /// <summary>
    /// The link is UrlClienteReset with the token as parameter t, URL-encoded (a Base64 token may
    /// hold '+', '/' and '=').
    /// </summary>
    public Task<bool> EnviarResetPasswordAsync(
        string nombres,
        string apellidos,
        string email,
        string token,
        CancellationToken ct = default)
    {
        // A base with no query string gets '?t=', one that already has a '?' gets '&t='.
        var separador = _options.UrlClienteReset.Contains('?') ? "&" : "?";
        // For example a token ending in 'a/b=' is sent as 'a%2Fb%3D'.
        var enlace = $"{_options.UrlClienteReset}{separador}t={WebUtility.UrlEncode(token)}";
        // The link is HTML-encoded again for the href, so a '&' separator becomes '&amp;', which
        // the browser reads back as '&'.
        var cuerpo = $"<p>{Html(apellidos)}, {Html(nombres)}:</p>"
            + "<p>Se pidió restablecer su clave de acceso. Para elegir una nueva, ingrese al siguiente enlace:</p>"
            + $"<p><a href=\"{Html(enlace)}\">Restablecer clave</a></p>";

        return EnviarAsync(new[] { email }, "Restablecimiento de clave", cuerpo);
    }

    private Task<bool> EnviarAsync(IReadOnlyList<string> destinatarios, string asunto, string cuerpoHtml)
        => Task.Run(() =>
        {
            try
            {
                // IsHtml is needed because both callers build HTML fragments.
                var mensaje = new EmailMessage
                {
                    Subject = asunto,
                    Body = cuerpoHtml,
                    IsHtml = true,
                    RecipientAdresses = destinatarios
                };
                new EmailSender().Send(mensaje, _options.ToEmailSenderConfig(), _options.Remitente);
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "No se pudo enviar el mail '{Asunto}' a {Destinatarios}.", asunto, string.Join(", ", destinatarios));
                // Returning false instead of throwing lets the caller go on after its data was
                // already saved.
                return false;
            }
        });

    private static string Html(string texto) => WebUtility.HtmlEncode(texto);
}
