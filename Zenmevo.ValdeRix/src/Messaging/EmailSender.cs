/*
 * Sends one EmailMessage over SMTP using the host, port, SSL flag and credentials from
 * EmailSenderConfig and the given sender address. Recipients come from the message unless the
 * EmailForzado application setting has entries, which then replace them all. An HTML body with
 * embedded images is sent as an alternate view with linked resources; otherwise the body is set
 * directly. Attachments are added in both cases. Failures are rethrown, or, when
 * exceptionShielding is on, logged and returned in the Resultado.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using log4net;
using System.IO;

using Zenmevo.Webfeel.Models.Messaging;
using Zenmevo.Webfeel.Models.Net;
using Zenmevo.Webfeel.Models.Security;

namespace Zenmevo.ValdeRix.Messaging
{
  public class EmailSender : IMessageSender<EmailMessage, EmailSenderConfig>
  {
    /// <summary>
    /// When true, Send turns exceptions from the sending block into an error Resultado instead of
    /// rethrowing them.
    /// </summary>
    private readonly bool exceptionShielding;
    /// <summary>
    /// Leaves exceptionShielding false, so every sending failure is rethrown.
    /// </summary>
    public EmailSender() { }

    public EmailSender(bool exceptionShielding)
    {
      this.exceptionShielding = exceptionShielding;
    }

    /// <summary>
    /// Métodod que permite enviar un mail
    /// </summary>
    /// <param name="eMail">El mensaje</param>
    /// <param name="emailConfig">La configuración del Emisor de mail</param>
    /// <param name="remitente">Email del remitente</param>

    public Resultado Send(EmailMessage eMail, EmailSenderConfig emailConfig, string remitente)
    {
      // These argument checks sit outside the try block, so they throw regardless of
      // exceptionShielding; an empty remitente also raises ArgumentNullException.
      if (eMail == null)
      {
        throw new ArgumentNullException(nameof(eMail));
      }

      if (emailConfig == null)
      {
        throw new ArgumentNullException(nameof(emailConfig));
      }

      if (string.IsNullOrEmpty(remitente))
      {
        throw new ArgumentNullException(nameof(remitente));
      }

      Resultado result = new Resultado();
      try
      {
        // The TLS flags are ORed into the process-wide setting, so previously enabled protocols
        // stay on and every later ServicePointManager connection in the process is affected.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls
          | SecurityProtocolType.Tls11
          | SecurityProtocolType.Tls12;

        HostAddress emailHost = emailConfig.Host;
        Credential cred = emailConfig.Credenciales;
        using (SmtpClient SmtpServer = new SmtpClient(emailHost.URL, emailHost.Port))
        {
          NetworkCredential basicCredential = new NetworkCredential(cred.User, cred.Pass);

          SmtpServer.UseDefaultCredentials = false;
          SmtpServer.Credentials = basicCredential;
          SmtpServer.EnableSsl = emailHost.SSL;
          IEnumerable<string> emailDestinos = eMail.RecipientAdresses;
          // A non-empty forced list redirects the whole mail, with all original recipients
          // dropped.
          if(AppConfig.Instance.WebfeelSettings.EmailForzado != null && AppConfig.Instance.WebfeelSettings.EmailForzado.Any() )
          {
            emailDestinos = AppConfig.Instance.WebfeelSettings.EmailForzado;
          }
          using (MailMessage mail = new MailMessage())
          {
            mail.To.Add(String.Join(",", emailDestinos));
            mail.Subject = eMail.Subject;
            mail.From = new MailAddress(remitente);
            //si es html y tiene imagenes le pongo el alternateView asi funcionan en el outlook
            if (eMail.IsHtml &&
              eMail.EmbeddedImages != null &&
              eMail.EmbeddedImages.Any())
            {
              // In this branch the body lives only in the alternate view, and mail.Body is left
              // unset.
              AlternateView htmlView = AlternateView.CreateAlternateViewFromString(eMail.Body, null, "text/html");
              foreach (var embImage in eMail.EmbeddedImages)
              {
                // Each image's bytes go into a MemoryStream owned by the LinkedResource, and the
                // img reference in the HTML is matched through ContentId. These resources are
                // disposed when the enclosing MailMessage is disposed.
                LinkedResource logo = new LinkedResource(new MemoryStream(embImage.Data), embImage.MimeType)
                {
                  ContentId = embImage.ContentId,
                  TransferEncoding = TransferEncoding.Base64
                };
                htmlView.LinkedResources.Add(logo);
              }
              mail.AlternateViews.Add(htmlView);
            }
            else
            {
              mail.IsBodyHtml = eMail.IsHtml;
              mail.Body = eMail.Body;
            }
            if (eMail?.Attachments != null)
            {
              foreach (var Attachments in eMail.Attachments)
              {
                // The single-argument Attachment constructor treats each entry as a file path and
                // opens that file.
                mail.Attachments.Add(new Attachment(Attachments));
              }
             
            }
            SmtpServer.Send(mail);
            result.setOK();
          }
        }        
      }
      catch (Exception ex)
      {
        // With shielding on, the error is logged and its message is returned in the Resultado;
        // otherwise the original exception is rethrown with its stack trace intact.
        if (exceptionShielding)
        {
          LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType).Error("Error enviando mail", ex);
          result.setError(ex.Message);
        }
        else
          throw;
      }

      return result;
    }
  }
}
