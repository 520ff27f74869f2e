/*
 * Voucher data from an external system; the numeric code and patient amount are nullable, so
 * either may be absent.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public interface IExternalBono
    {
        string ID { get; set; }
        int? CodNum { get; set; }
        string CodAlfanum { get; set; }
        string CodAutorizacion { get; set; }
        string CondIVA { get; set; }
        decimal? ImportePaciente { get; set; }
    }
}
