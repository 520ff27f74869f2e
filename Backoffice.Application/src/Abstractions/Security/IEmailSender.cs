namespace Backoffice.Application.Abstractions.Security;

/// <summary>
/// State of a professional's account announced by mail.
/// </summary>
public enum EstadoCuentaMail
{
    EnRevision = 0,
    Aprobado = 1,
    Rechazado = 2
}

/// <summary>
/// Mails sent to professionals. Sending happens after the data is saved, so a failed send is
/// reported through the result or the log, never thrown.
/// </summary>
public interface IEmailSender
{
    /// <summary>
    /// An empty recipient list sends nothing. The reason is only shown for Rechazado.
    /// </summary>
    Task EnviarEstadoCuentaAsync(
        string nombres,
        string apellidos,
        IReadOnlyList<string> destinatarios,
        EstadoCuentaMail estado,
        string? motivo,
        CancellationToken ct = default);

    /// <summary>
    /// Returns false when the mail could not be sent.
    /// </summary>
    Task<bool> EnviarResetPasswordAsync(
        string nombres,
        string apellidos,
        string email,
        string token,
        CancellationToken ct = default);
}
