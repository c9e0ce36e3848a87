/*
 * Exception type that adds nothing to Exception beyond the usual constructors, including the
 * protected serialization constructor used by [Serializable] exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Frigate.FileFormat
{
    [Serializable]
    public class AssertionFailedException : Exception
    {
        public AssertionFailedException()
        {
        }

        public AssertionFailedException( string message ) : base( message )
        {
        }

        public AssertionFailedException( string message, Exception inner ) : base( message, inner )
        {
        }

        protected AssertionFailedException( SerializationInfo info, StreamingContext context ) : base( info, context )
        {
        }
    }
}
