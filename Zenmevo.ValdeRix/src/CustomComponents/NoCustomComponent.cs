/*
 * Supplies the default factory. Its GetCustomReglas returns a new NoCustomReglas on each call,
 * giving companies without custom components a rule set that does nothing.
 */
using Zenmevo.ValdeRix.CustomComponents.Turnos;

namespace Zenmevo.ValdeRix.CustomComponents
{
    public class NoCustomComponent :  CustomComponents.ICustomComponentsFactory
    {
        public ICustomReglas GetCustomReglas()
        {
            return new NoCustomReglas();
        }
    }
}
