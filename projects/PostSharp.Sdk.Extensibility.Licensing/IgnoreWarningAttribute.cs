using System;

namespace PostSharp
{
    /// <summary>
    /// Tells the build checks to skip the warning of the given identifier on the marked element; no effect at run time.
    /// </summary>
    [AttributeUsage( AttributeTargets.All, AllowMultiple = true, Inherited = false )]
    internal sealed class IgnoreWarningAttribute : Attribute
    {
        public IgnoreWarningAttribute( string messageId )
        {
            this.MessageId = messageId;
        }

        public string MessageId { get; }
    }
}
