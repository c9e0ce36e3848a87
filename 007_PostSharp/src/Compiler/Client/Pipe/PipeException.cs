/*
 * Exception for failed pipe operations, optionally with a numeric error code that callers test to
 * decide whether to retry.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    internal sealed class PipeException : Exception
    {
        public PipeException()
        {
        }

        public PipeException( string message ) : base( message )
        {
        }

        /// <summary>
        /// Appends the code to the message: ("Cannot connect.", 5) gives "Cannot connect. Error
        /// 5.".
        /// </summary>
        public PipeException( int errorCode, string message )
            : base( string.Format( "{0} Error {1}.", message, errorCode ) )
        {
            this.ErrorCode = errorCode;
        }

        public PipeException( string message, Exception inner ) : base( message, inner )
        {
        }

        protected PipeException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }

        /// <summary>
        /// Zero unless the error-code constructor was used.
        /// </summary>
        public int ErrorCode { get; private set; }
    }
}
