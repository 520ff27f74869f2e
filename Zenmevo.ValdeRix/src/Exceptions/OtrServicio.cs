/*
 * Exception type with the same three forwarding constructors. Clasificarv2 has no branch for it,
 * so it gets prefix U.
 */
using System;

namespace Zenmevo.ValdeRix.Exceptions
{
    public class OtrServicio : Exception
    {
        public OtrServicio(string message) : base(message)
        {
        }

        public OtrServicio(string message, Exception innerException) : base(message, innerException)
        {
        }

        public OtrServicio(Exception innerException) : base(innerException?.Message, innerException)
        {
        }
    }
}
