using System;
using System.Runtime.Serialization;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Exception that carries a <see cref="Message"/>, thrown when a message ends the build.
    /// </summary>
    [Serializable]
    public class MessageException : Exception
    {
        public MessageException( Message message )
            : base( message?.MessageText, message?.InnerException )
        {
            this.SourceMessage = message;
        }

        protected MessageException( SerializationInfo info, StreamingContext context )
            : base( info, context )
        {
            this.SourceMessage = (Message) info.GetValue( "SourceMessage", typeof(Message) );
        }

        /// <summary>
        /// Gets the message that caused the exception.
        /// </summary>
        public Message SourceMessage { get; }

        public override void GetObjectData( SerializationInfo info, StreamingContext context )
        {
            base.GetObjectData( info, context );
            info.AddValue( "SourceMessage", this.SourceMessage );
        }
    }
}
