/*
 * An immutable, serializable exception that adds no data beyond the message and inner exception it
 * passes to ApplicationException.
 */
using System;
using System.Runtime.Serialization;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TypeForwarding
{
    [ImmutableAttribute]
    [Serializable]
    public class TypeForwardingException : ApplicationException
    {
        public TypeForwardingException() {}

        public TypeForwardingException( string message ) : base( message ) {}

        public TypeForwardingException( string message, Exception inner ) : base( message, inner ) {}

        /// <summary>
        /// Rebuilds the exception from SerializationInfo when it is deserialized, which the
        /// Serializable attribute requires.
        /// </summary>
        protected TypeForwardingException( SerializationInfo info, StreamingContext context ) : base( info, context ) {}
    }
}
