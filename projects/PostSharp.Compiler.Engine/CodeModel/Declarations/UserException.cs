using System;
using System.Runtime.Serialization;

namespace PostSharp.Sdk
{
    /// <summary>
    /// An error that the user's input causes (an assembly that cannot be found or read…), reported without a stack trace.
    /// </summary>
    [Serializable]
    public class UserException : Exception
    {
        public UserException()
        {
        }

        public UserException( string message ) : base( message )
        {
        }

        public UserException( string message, Exception innerException ) : base( message, innerException )
        {
        }

        protected UserException( SerializationInfo info, StreamingContext context ) : base( info, context )
        {
        }
    }
}
