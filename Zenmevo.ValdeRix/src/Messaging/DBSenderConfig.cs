/*
 * Configuration for DBMessageSender: the factory that supplies connections, plus a SystemID.
 */
namespace Zenmevo.ValdeRix.Messaging
{
  public class DBSenderConfig : IMessageSenderConfig
  {
    public IDbConnectionFactory DbConnectionFactory { get; set; }
    public string SystemID { get; set; }
  }
}
