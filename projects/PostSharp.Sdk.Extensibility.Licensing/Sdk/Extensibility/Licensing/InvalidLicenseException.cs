using System;
using System.Runtime.Serialization;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Thrown when a licence, or a lease from a licence server, cannot be read or is refused.
    /// </summary>
    [Serializable]
    public class InvalidLicenseException : Exception
    {
        public InvalidLicenseException( string message )
            : base( message )
        {
        }

        public InvalidLicenseException( string message, Exception innerException )
            : base( message, innerException )
        {
        }

        protected InvalidLicenseException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
        }
    }
}
