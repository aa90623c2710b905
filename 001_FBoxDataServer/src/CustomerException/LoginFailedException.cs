/*
 * Exception type with only the four standard constructors, each passing its arguments to
 * Exception; the protected one rebuilds an instance from serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace FBoxDataServer.CustomerException
{
    public class LoginFailedException : Exception
    {
        public LoginFailedException()
        {
        }

        public LoginFailedException(string message) : base(message)
        {
        }

        public LoginFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected LoginFailedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
