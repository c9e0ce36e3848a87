/*
 * A serializable, immutable ApplicationException subclass offering the standard constructors: no
 * arguments, a message, a message with an inner exception, and serialization data.
 */
using System;
using System.Runtime.Serialization;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.TypeForwarding
{
    [Serializable]
    [Immutable]
    public class TypeForwardingException : ApplicationException
    {
        public TypeForwardingException()
        {
        }

        public TypeForwardingException( string message ) : base( message )
        {
        }

        public TypeForwardingException( string message, Exception inner ) : base( message, inner )
        {
        }

        /// <summary>
        /// Binary serialization calls this to rebuild the exception, for example across an
        /// AppDomain boundary; the base class restores the message and the inner exception.
        /// </summary>
        protected TypeForwardingException( SerializationInfo info, StreamingContext context ) : base( info, context )
        {
        }
    }
}
