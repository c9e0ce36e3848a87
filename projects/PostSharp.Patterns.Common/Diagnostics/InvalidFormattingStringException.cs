using System;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// Thrown when the formatting string of a message does not match its arguments (a fault of the calling code, not
    /// of the logging backend).
    /// </summary>
    [Serializable]
    public class InvalidFormattingStringException : FormatException
    {
        public InvalidFormattingStringException( string message ) : base( message )
        {
        }
    }
}
