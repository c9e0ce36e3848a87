/*
 * Exception for pipe failures that can carry a native error code; PipePacket.Read and PipeClient
 * branch on ErrorCode to tell a disconnection or a retryable error from other failures.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace PostSharp.Compiler.Client.Pipe
{
    [Serializable]
    
    public sealed class PipeException : Exception
    {
        public PipeException()
        {
        }

        public PipeException( string message )
            : base( message )
        {
        }

        /// <summary>
        /// The code is appended to the message, so (5, "Open failed.") gives "Open failed. Error
        /// 5."; the other constructors leave ErrorCode at 0.
        /// </summary>
        public PipeException( int errorCode, string message )
            : base( String.Format( CultureInfo.InvariantCulture, "{0} Error {1}.", message, errorCode ) )
        {
            this.ErrorCode = errorCode;
        }
        
        public PipeException( string message, Exception inner )
            : base( message, inner )
        {
        }

        /// <summary>
        /// Deserialization restores ErrorCode, which GetObjectData stores under the key
        /// "ErrorCode".
        /// </summary>
        PipeException( SerializationInfo info, StreamingContext context ) 
            : base( info, context )
        {
            this.ErrorCode = info.GetInt32("ErrorCode");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", this.ErrorCode );
        }

        public int ErrorCode { get; private set; }
    }
}
