/*
 * Three actions for express scheduling; EXPRESO is zero, so it is the default value.
 */
namespace Zenmevo.ValdeRix.Services.Turnos.Expreso
{
    public enum Accion
    {
        EXPRESO,
        EXPRESO_CON_CITAS,
        PROXIMO_DISP
    }
}
