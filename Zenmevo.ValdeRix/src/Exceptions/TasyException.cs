/*
 * Exception type that Clasificarv2 maps to prefix T. The wrapping constructor copies the inner
 * exception's message, or passes null if there is none.
 */
using System;

namespace Zenmevo.ValdeRix.Exceptions
{
    public class TasyException : Exception
    {
        public TasyException(string message) : base(message)
        {
        }

        public TasyException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public TasyException(Exception innerException) : base(innerException?.Message, innerException)
        {
        }
    }
}
