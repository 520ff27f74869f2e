/*
 * Contract for an external adapter whose single operation returns the NormasOperativas URL as a
 * string.
 */
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO
{
  public abstract class NormasOperativasExternalIO : BaseExternalIO
  {
    public NormasOperativasExternalIO(IDbConnection connection) : base(connection)
    {
    }

    public abstract string NormasOperativasURL();
  }
}
