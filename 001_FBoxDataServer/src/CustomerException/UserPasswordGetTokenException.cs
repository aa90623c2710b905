/*
 * Exception type that adds nothing beyond its name; every constructor hands its message, inner
 * exception or serialization data unchanged to the Exception base constructor.
 */
using System;
using System.Runtime.Serialization;

namespace FBoxDataServer.CustomerException
{
    public class UserPasswordGetTokenException : Exception
    {
        public UserPasswordGetTokenException()
        {
        }

        public UserPasswordGetTokenException(string message) : base(message)
        {
        }

        public UserPasswordGetTokenException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected UserPasswordGetTokenException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
