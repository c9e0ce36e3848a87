using System;

namespace PostSharp.Patterns.Threading
{
    /// <summary>
    /// Exception thrown when two threads simultaneously attempt to access a method annotated with the <see cref="ThreadUnsafeAttribute" />
    /// custom attribute.
    /// </summary>
    [Serializable]
    public sealed class ConcurrentAccessException : ThreadingException
    {
        /// <summary>
        /// Initializes a new <see cref="ConcurrentAccessException"/>.
        /// </summary>
        public ConcurrentAccessException() : base("Two threads simultaneously attempt to access a method annotated with the ThreadUnsafeAttribute custom attribute.")
        { 
        }

        /// <summary>
        /// Initializes a new <see cref="ConcurrentAccessException" /> with a specified error message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public ConcurrentAccessException(string message) : base(message)
        {
        }


        /// <summary>
        /// Initializes a new <see cref="ConcurrentAccessException" /> with a specified error
        /// message and a reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference (Nothing in Visual Basic) 
        /// if no inner exception is specified.</param>
        public ConcurrentAccessException(string message, Exception inner) : base(message, inner)
        {
        }

        private ConcurrentAccessException(System.Runtime.Serialization.SerializationInfo info,
           System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
