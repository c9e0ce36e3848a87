/*
 * Exception type with the standard constructor set, carrying no data of its own and marked
 * serializable.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Model
{
    /// <summary>
    /// Exception thrown when the propagation of property change notifications overflows.
    /// </summary>
    [Serializable]
    public sealed class NotifyPropertyChangedOverflowException : Exception
    {
        public NotifyPropertyChangedOverflowException() { }

        public NotifyPropertyChangedOverflowException( string message ) : base( message ) { }

        public NotifyPropertyChangedOverflowException( string message, Exception innerException ) : base( message, innerException ) { }

        /// <summary>
        /// Serialization constructor used when deserializing; it only restores the base Exception
        /// state.
        /// </summary>
        private NotifyPropertyChangedOverflowException( SerializationInfo serializationInfo, StreamingContext streamingContext )
            : base( serializationInfo, streamingContext ) { }
    }
}
