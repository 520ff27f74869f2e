using Zenmevo.Webfeel.Models.Net;
using Zenmevo.Webfeel.Models.Security;

namespace Zenmevo.ValdeRix.Messaging
{
  /// <summary>
  /// SMTP host (address, port, SSL flag) and credentials that EmailSender reads on each Send.
  /// </summary>
  public class EmailSenderConfig : IMessageSenderConfig
  {
    public HostAddress Host { get; set; }
    public Credential Credenciales { get; set; }
  }
}
