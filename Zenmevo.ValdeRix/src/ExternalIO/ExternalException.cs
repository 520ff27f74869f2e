using System;

namespace Zenmevo.ValdeRix.ExternalIO
{
    /// <summary>
    /// A failure talking to an external system (connection, remote error or unreadable answer).
    /// </summary>
    public class ExternalException : Exception
    {
        public ExternalException(string message) : base(message)
        {
        }

        public ExternalException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
