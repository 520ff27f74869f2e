/*
 * Declares an empty internal class, visible only within this assembly.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    class ExternalPrestacion
    {
    }
}
