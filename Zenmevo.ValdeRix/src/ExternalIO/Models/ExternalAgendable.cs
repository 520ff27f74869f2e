/*
 * Declares an empty abstract base with no members of its own.
 */
namespace Zenmevo.ValdeRix.ExternalIO.Models
{
    public abstract class ExternalAgendable
    {
    }
}
