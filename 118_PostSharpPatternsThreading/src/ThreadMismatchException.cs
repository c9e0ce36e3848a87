#pragma warning disable 1591
namespace PostSharp.Patterns.Threading
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>
    /// Exception raised by the <see italic="Actor" /> threading model when the actor detects that an attempt
    /// was made to access the actor from a thread that has not acquired its exclusive lock.
    /// This exception is usually raised by runtime verification, usually by a <see cref="ReaderAttribute"/> or <see cref="WriterAttribute"/> aspect.
    /// </summary>
    [Serializable]
    public sealed class ThreadMismatchException : ThreadingException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadMismatchException"/> class.
        /// </summary>
        public ThreadMismatchException()
            : base("An attempt was made to access the object from an invalid thread.") { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadMismatchException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        public ThreadMismatchException( string message)
            : base(message) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadMismatchException"/> class.
        /// </summary>
        /// <param name="message">The error message that explains the reason for the exception.</param>
        /// <param name="inner">The exception that is the cause of the current exception, or a null reference
        /// (Nothing in Visual Basic) if no inner exception is specified.</param>
        public ThreadMismatchException( string message, Exception inner )
            : base(message, inner) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="ThreadMismatchException"/> class.
        /// </summary>
        /// <param name="info">The information that is required to serialize the new exception instance.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        ThreadMismatchException( SerializationInfo info, StreamingContext context) 
            : base(info, context)
        {
        }
    }
}
