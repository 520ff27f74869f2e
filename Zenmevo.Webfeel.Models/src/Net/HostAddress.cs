/*
 * Carries a host URL, a port and an SSL flag; the optional constructor argument leaves SSL off by
 * default.
 */
using System.Net.Sockets;

namespace Zenmevo.Webfeel.Models.Net
{
    public class HostAddress
    {
        public string URL { get; set; }

        public int Port { get; set; }

        public bool SSL { get; set; }

        public HostAddress()
        {
        }

        public HostAddress(string url, int port, bool ssl = false)
        {
            URL = url;
            Port = port;
            SSL = ssl;
        }
    }
}
