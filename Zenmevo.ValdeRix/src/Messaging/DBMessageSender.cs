/*
 * Delivers a DBMessage by writing it to a database. Each Send opens a fresh connection from the
 * configured factory and inserts through DBMessageIO with no transaction. The connection is then
 * disposed.
 */
using System.Data;
using Zenmevo.Webfeel.IO.Messaging;
using Zenmevo.Webfeel.Models.Messaging;

namespace Zenmevo.ValdeRix.Messaging
{
  public class DBMessageSender
  {
    DBSenderConfig Config;

    public DBMessageSender(DBSenderConfig messageSenderConfig)
    {
      this.Config = messageSenderConfig;      
    }

    public Resultado Send(DBMessage message)
    {
      Resultado result = new Resultado();

      using (IDbConnection conn = Config.DbConnectionFactory.CreateConnection())
      {
        DBMessageIO DBMessageIO = new DBMessageIO(conn, null);
        DBMessageIO.Insert(message);
      }  
      // Reached only when Insert returns normally; an exception propagates to the caller instead
      // of becoming an error Resultado.
      result.setOK();

      return result;
    }
  }
}
