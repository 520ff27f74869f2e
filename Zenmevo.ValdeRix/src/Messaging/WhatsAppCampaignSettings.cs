namespace Zenmevo.ValdeRix.Messaging
{
  /// <summary>
  /// Plain settings bag for WhatsApp campaigns: a base URL, a token, and campaign and template
  /// identifiers.
  /// </summary>
  public class WhatsAppCampaignSettings
  {
    public string BaseUrl { get; set; }
    public string Token { get; set; }
    public int TipoDeCampana { get; set; }
    public int IdProcesoDasa { get; set; }
    public string CampanaCod { get; set; }
    public int TipoDeTemplate { get; set; }
  }
}
