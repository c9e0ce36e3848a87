/*
 * Carries one Message to event handlers. The message is set once in the constructor and exposed
 * read-only.
 */
using System;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    [Serializable]
    public sealed class MessageEventArgs : EventArgs
    {
        readonly Message message;

        public MessageEventArgs( Message message )
        {
            this.message = message;
        }

        public Message Message
        {
            get { return this.message; }
        }
    }
}
