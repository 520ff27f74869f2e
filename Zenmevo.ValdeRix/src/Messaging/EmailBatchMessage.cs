using Zenmevo.Webfeel.Models.Messaging;

namespace Zenmevo.ValdeRix.Messaging
{
  /// <summary>
  /// An e-mail handed to the batch senders and to the notification job queue.
  /// </summary>
  public class EmailBatchMessage : EmailMessage
  {
  }
}
