namespace Zenmevo.ValdeRix
{
    /// <summary>
    /// Addresses of the header images of the order and prescription e-mails.
    /// </summary>
    public static class Banners
    {
        public const string bannerDefault = "https://consultorio-online.example/img/banner.png";
    }
}
