/*
 * The exception for pipe failures. The error-code constructor appends the code to the message,
 * e.g. ("Read failed.", 109) gives "Read failed. Error 109.". The other constructors leave
 * ErrorCode at 0, and PipePacket.Read checks it to tell an ended pipe from other errors.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Pipe
{
    [Serializable]
    public class PipeException : Exception
    {
        public PipeException() { }

        public PipeException( string message ) : base( message ) { }

        public PipeException( int errorCode, string message )
            : base( string.Format( "{0} Error {1}.", message, errorCode ) )
        {
            this.ErrorCode = errorCode;
        }

        public PipeException( string message, Exception inner ) : base( message, inner ) { }

        protected PipeException(
            SerializationInfo info,
            StreamingContext context )
            : base( info, context ) { }

        public int ErrorCode { get; private set; }
    }
}
