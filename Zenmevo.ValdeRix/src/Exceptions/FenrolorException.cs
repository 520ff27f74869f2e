/*
 * Exception type that Clasificarv2 maps to prefix O. Its constructors only forward to Exception;
 * the wrapping one reuses the inner exception's message, passing null when the inner exception is
 * null.
 */
using System;

namespace Zenmevo.ValdeRix.Exceptions
{
    public class FenrolorException : Exception
    {
        public FenrolorException(string message) : base(message)
        {
        }

        public FenrolorException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public FenrolorException(Exception innerException) : base(innerException?.Message, innerException)
        {
        }
    }
}
