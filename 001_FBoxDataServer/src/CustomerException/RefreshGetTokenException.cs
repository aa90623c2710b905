/*
 * Exception type that differs from Exception only by its name, so callers can catch it separately;
 * all four constructors just forward to the base class.
 */
using System;
using System.Runtime.Serialization;

namespace FBoxDataServer.CustomerException
{
    public class RefreshGetTokenException : Exception
    {
        public RefreshGetTokenException()
        {
        }

        public RefreshGetTokenException(string message) : base(message)
        {
        }

        public RefreshGetTokenException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected RefreshGetTokenException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
