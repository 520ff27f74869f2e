/*
 * Declares ExternalReceso as an implementation of IExternalReceso that adds no members of its own.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public class ExternalReceso : IExternalReceso
    {
    }
}
