namespace Zenmevo.ValdeRix
{
    /// <summary>
    /// Addresses of the header images of the order and prescription e-mails.
    /// </summary>
    public static class Banners
    {
        public const string bannerDefault = "https://consultorio-online.example/img/banner.png";
        public const string bannerClinica = "https://consultorio-online.example/img/banner-clinica.png";
        public const string bannerFenrolor = "https://prepaga.example/img/banner-fenrolor.png";
        public const string bannerTelehealth = "https://prepaga.example/img/banner-telehealth.png";
    }
}
