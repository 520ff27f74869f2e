/*
 * Stores the IDbConnection given at construction for derived external IO classes.
 */
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO
{
  public abstract class BaseExternalIO
  {
    protected IDbConnection Connection { get; }

    public BaseExternalIO(IDbConnection connection)
    {
      Connection = connection;
    }
  }
}
