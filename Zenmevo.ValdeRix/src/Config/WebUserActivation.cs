/*
 * Four plain string settings, null until set, including a password-reset organization name and
 * logo URL.
 */
namespace Zenmevo.ValdeRix.Config
{
    public class WebUserActivation
    {
        public string UrlCliente { get; set; }
        public string EmailConfig { get; set; }
        public string PasswordResetOrganizationName { get; set; }
        public string PasswordResetLogoUrl { get; set; }
    }
}
