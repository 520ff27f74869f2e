/*
 * Gives the operating-rules URL from the NormasOperativasURL app setting, or a fixed relative path
 * when that setting is absent.
 */
using System.Configuration;
using System.Data;

namespace Zenmevo.ValdeRix.ExternalIO.WelreTro
{
    public class NormasOperativasExtIO : NormasOperativasExternalIO
    {
        public NormasOperativasExtIO(IDbConnection connection) : base(connection)
        {

        }

        public override string NormasOperativasURL()
        {
            return ConfigurationManager.AppSettings["NormasOperativasURL"] ?? "customComponents/WelreTroAR/NormasOperativas.ashx";
        }
    }
}
