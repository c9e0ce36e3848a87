using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Thrown after a message of severity <see cref="SeverityType.Fatal"/> has been written: the operation that wrote
    /// it cannot go on.
    /// </summary>
    [Serializable]
    public class MessageException : Exception
    {
        public MessageException( Message message )
            : base( message.ToString(), message.InnerException )
        {
        }
    }
}
