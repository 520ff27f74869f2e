/*
 * Holds three values of one generic type, named Altas, Bajas and Modificaciones.
 */
namespace Zenmevo.ValdeRix
{
    public class ABMResultado<T>
    {
        public T Altas { get; set; }
        public T Bajas { get; set; }
        public T Modificaciones { get; set; }
    }
}
