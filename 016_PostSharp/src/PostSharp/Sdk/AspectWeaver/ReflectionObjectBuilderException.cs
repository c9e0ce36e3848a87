using System;
using System.Runtime.Serialization;

namespace PostSharp.Sdk.AspectWeaver
{
    /// <summary>
    /// Exception that can be thrown by a <see cref="ReflectionObjectBuilder"/>.
    /// </summary>
    [Serializable]
    public sealed class ReflectionObjectBuilderException : ApplicationException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReflectionObjectBuilderException"/> class.
        /// </summary>
        public ReflectionObjectBuilderException()
            : base()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReflectionObjectBuilderException"/> class, 
        /// with a specified message.
        /// </summary>
        /// <param name="message">Exception message.</param>
        public ReflectionObjectBuilderException( string message )
            : base( message )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReflectionObjectBuilderException"/> class
        /// with a specified inner exception.
        /// </summary>
        /// <param name="message">Exception message.</param>
        /// <param name="inner">Inner exception.</param>
        public ReflectionObjectBuilderException( string message, Exception inner )
            : base( message, inner )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ReflectionObjectBuilderException"/> class with 
        /// serialized data.
        /// </summary>
        /// <param name="info">The object that holds the serialized object data.</param>
        /// <param name="context">The contextual information about the source or destination.</param>
        protected ReflectionObjectBuilderException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }
}
