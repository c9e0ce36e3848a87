using System;

namespace PostSharp.Extensibility
{
    /// <summary>
    /// Keeps the weaver from reporting the warning <see cref="MessageId"/> on the element carrying the attribute, its
    /// members and nested elements.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    public sealed class SuppressWarningAttribute : Attribute
    {
        public SuppressWarningAttribute( string messageId )
        {
            this.MessageId = messageId;
        }

        public string MessageId { get; }
    }
}
