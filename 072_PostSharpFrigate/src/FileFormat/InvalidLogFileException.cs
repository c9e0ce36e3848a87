/*
 * Exception type that adds nothing to Exception beyond the usual constructors, including the
 * protected serialization constructor used by [Serializable] exceptions.
 */
using System;
using System.Runtime.Serialization;

namespace PostSharp.Frigate.FileFormat
{
    [Serializable]
    public class InvalidLogFileException : Exception
    {
        public InvalidLogFileException()
        {
        }

        public InvalidLogFileException( string message ) : base( message )
        {
        }

        public InvalidLogFileException( string message, Exception inner ) : base( message, inner )
        {
        }

        protected InvalidLogFileException( SerializationInfo info, StreamingContext context ) : base( info, context )
        {
        }
    }
}
