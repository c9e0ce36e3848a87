using System;
using System.Runtime.Serialization;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Exception thrown when the current thread accesses an object without holding the access that the object's
    /// threading model requires.
    /// </summary>
    [Serializable]
    public sealed class ThreadAccessException : ThreadingException
    {
        /// <summary>
        /// Initializes a new <see cref="ThreadAccessException"/>.
        /// </summary>
        public ThreadAccessException()
            : base( "The current thread does not have the permission to access the object." )
        {
        }

        /// <summary>
        /// Initializes a new <see cref="ThreadAccessException"/> with a given message.
        /// </summary>
        public ThreadAccessException( string message )
            : base( message )
        {
        }

        private ThreadAccessException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }
}
