using System.Linq;
using System.Text;

namespace Zenmevo.ValdeRix.Util
{
	public static class StringHelper
    {
        public static string ConvertToHexaUnicode(string str)
        {
            if (str == null)
                return null;

            StringBuilder sb = new StringBuilder();

            foreach (char c in str)
                sb.Append(@"\u" + ((int)c).ToString("X4"));
            return sb.ToString();
        }
    }
}
