using System;
using System.Runtime.Serialization;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk
{
    /// <summary>
    /// Exception thrown when an internal assertion fails.
    /// </summary>
    [Serializable]
    public class AssertionFailedException : Exception
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AssertionFailedException"/> class.
        /// </summary>
        public AssertionFailedException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssertionFailedException"/> class.
        /// </summary>
        /// <param name="message">A message describing the assertion failure.</param>
        public AssertionFailedException( string message )
            : base( message )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssertionFailedException"/> class.
        /// </summary>
        /// <param name="message">A message describing the assertion failure.</param>
        /// <param name="inner">The exception that caused the failure.</param>
        public AssertionFailedException( string message, Exception inner )
            : base( message, inner )
        {
        }

        /// <summary>
        /// Constructs a new instance of the exception.
        /// </summary>
        /// <param name="info">The serialization info parameter retrieved from the <see cref="ISerializable"/>
        /// constructor.</param>
        /// <param name="context">The streaming context parameter retrieved from the <see cref="ISerializable"/>
        /// constructor.</param>
        protected AssertionFailedException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
            // All work performed in base class.
        }
    }
}
