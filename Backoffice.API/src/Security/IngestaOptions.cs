namespace Backoffice.API.Security
{
    /// <summary>
    /// Opciones del mecanismo de API key estatica para ingesta server-to-server.
    /// Se bindean desde la seccion <c>Ingesta</c> de appsettings.
    /// </summary>
    public sealed class IngestaOptions
    {
        public const string SectionName = "Ingesta";

        /// <summary>
        /// A null or blank value makes every protected request fail with 500.
        /// </summary>
        public string ApiKey { get; set; }
    }
}
