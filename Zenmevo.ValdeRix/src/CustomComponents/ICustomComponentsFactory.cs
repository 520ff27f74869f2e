/*
 * Declares a factory contract whose single method returns an ICustomReglas instance.
 */
using Zenmevo.ValdeRix.CustomComponents.Turnos;

namespace Zenmevo.ValdeRix.CustomComponents
{
	public interface ICustomComponentsFactory
	{
		ICustomReglas GetCustomReglas();
	}
}
