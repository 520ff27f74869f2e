/*
 * Exception type that Clasificarv2 maps to prefix I. Its constructors forward to Exception, and
 * the wrapping one reuses the inner exception's message.
 */
using System;

namespace Zenmevo.ValdeRix.Exceptions
{
    public class IntuitException : Exception
    {
        public IntuitException(string message) : base(message)
        {
        }

        public IntuitException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public IntuitException(Exception innerException) : base(innerException?.Message, innerException)
        {
        }
    }
}
