using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Caching
{
    /// <summary>
    /// Base class of the exceptions that the caching library throws.
    /// </summary>
    [Serializable]
    public class CachingException : Exception
    {
        /// <summary>
        /// Initializes a new <see cref="CachingException"/>.
        /// </summary>
        public CachingException()
        {
        }

        /// <summary>
        /// Initializes a new <see cref="CachingException"/> with a message.
        /// </summary>
        public CachingException( string message ) : base( message )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="CachingException"/> with a message and the exception that caused it.
        /// </summary>
        public CachingException( string message, Exception inner ) : base( message, inner )
        {
        }

        /// <summary>
        /// Deserializes a <see cref="CachingException"/>.
        /// </summary>
        protected CachingException( SerializationInfo info, StreamingContext context ) : base( info, context )
        {
        }
    }
}
