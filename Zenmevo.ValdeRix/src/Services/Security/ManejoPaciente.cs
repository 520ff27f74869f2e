/*
 * Two patient handling modes; CREARSINOEXISTE, as the first member, is the enum's default value.
 */
namespace Zenmevo.ValdeRix.Services.Security
{

    public enum ManejoPaciente
    {
        CREARSINOEXISTE,
        ERRORSINOEXISTE
    };
}
