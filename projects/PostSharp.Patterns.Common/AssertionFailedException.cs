using System;

namespace PostSharp.Patterns
{
    /// <summary>
    /// Thrown when the pattern libraries find their own state inconsistent (a fault of the library, not of its user).
    /// </summary>
    [ExplicitCrossPackageInternal]
    [Serializable]
    internal class AssertionFailedException : Exception
    {
        public AssertionFailedException() : base( "Assertion failed." )
        {
        }

        public AssertionFailedException( string message ) : base( message )
        {
        }

        public AssertionFailedException( string message, Exception innerException ) : base( message, innerException )
        {
        }
    }
}
