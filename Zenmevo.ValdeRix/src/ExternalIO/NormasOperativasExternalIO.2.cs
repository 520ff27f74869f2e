/*
 * Base for the service that supplies an operating-rules URL; it holds the connection passed in for
 * subclasses to use.
 */
using Zenmevo.Webfeel.IO;
using Zenmevo.Webfeel.Models;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO
{
    public abstract class NormasOperativasExternalIO
    {
        protected IDbConnection connection { get; }

        public NormasOperativasExternalIO(IDbConnection connection)
        {
            this.connection = connection;
        }

        public abstract string NormasOperativasURL();

    }
}
