namespace Zenmevo.ValdeRix.Messaging
{
  /// <summary>
  /// Marks the settings a message sender works with (SMTP host, database queue...).
  /// </summary>
  public interface IMessageSenderConfig
  {
  }
}
