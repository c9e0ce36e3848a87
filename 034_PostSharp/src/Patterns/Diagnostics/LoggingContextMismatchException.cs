using System;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Indicates a problem with the stack of context.
    /// </summary>
    [Serializable]
    public class LoggingContextMismatchException : Exception
    {
        /// <summary>
        /// Initializes a new <see cref="LoggingContextMismatchException"/>.
        /// </summary>
        public LoggingContextMismatchException()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="LoggingContextMismatchException"/>.
        /// </summary>
        public LoggingContextMismatchException( string message ) : base( message )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="LoggingContextMismatchException"/>.
        /// </summary>
        public LoggingContextMismatchException( string message, Exception inner )
            : base( message, inner ) {}

        /// <summary>
        /// Initializes a new <see cref="LoggingContextMismatchException"/>.
        /// </summary>
        protected LoggingContextMismatchException(
            System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context )
            : base( info, context ) {}
    }
}
