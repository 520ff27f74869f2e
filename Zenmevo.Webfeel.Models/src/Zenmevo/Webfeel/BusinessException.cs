/*
 * An exception type that callers can catch apart from other exceptions. Its three constructors
 * pass the message and inner exception straight to `Exception`.
 */
using System;

namespace Zenmevo.Webfeel
{
    #pragma warning disable S3925 // "ISerializable" should be implemented correctly

    public class BusinessException : Exception
    {
        public BusinessException()
        {
        }

        public BusinessException(string message) : base(message)
        {
        }
        
        public BusinessException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    #pragma warning restore S3925 // "ISerializable" should be implemented correctly
}
