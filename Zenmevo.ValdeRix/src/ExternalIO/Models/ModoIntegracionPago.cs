/*
 * Two payment integration modes; Inmediato, as the first member, is the default value.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public enum ModoIntegracionPago
    {
        Inmediato,
        Diferido
    }
}
