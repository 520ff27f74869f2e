/*
 * Holds a user name and password pair.
 */
namespace Zenmevo.Webfeel.Models.Security
{
    public class Credential
    {
        public string User { get; set; }
        public string Pass { get; set; }
    }
}
