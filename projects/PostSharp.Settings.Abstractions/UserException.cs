using System;

namespace PostSharp.Settings.Abstractions
{
    /// <summary>
    /// A documented error whose message is meant for the user: the settings programs show (or print) its message
    /// instead of reporting it as a fault.
    /// </summary>
    [Serializable]
    public class UserException : Exception
    {
        public UserException( string message ) : base( message )
        {
        }

        public UserException( string message, Exception innerException ) : base( message, innerException )
        {
        }
    }
}
