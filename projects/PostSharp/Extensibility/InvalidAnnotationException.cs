using System;
using System.Runtime.Serialization;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Thrown by the build-time validation of an annotation (<see cref="IValidableAnnotation.CompileTimeValidate"/>)
    /// when it is applied to an element it does not accept; the build reports its message as an error.
    /// </summary>
    [Serializable]
    public class InvalidAnnotationException : Exception
    {
        public InvalidAnnotationException( string message )
            : base( message )
        {
        }

        protected InvalidAnnotationException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }
}
