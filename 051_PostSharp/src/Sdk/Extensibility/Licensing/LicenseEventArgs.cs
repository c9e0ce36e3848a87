/*
 * Event arguments that carry a single LicenseMessage. Only internal code can set it, when the args
 * are constructed. They are marked serializable.
 */
using System;
using System.Reflection;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    [Serializable]
    [Obfuscation( Exclude = true )]
    internal sealed class LicenseEventArgs : EventArgs
    {
        internal LicenseEventArgs( LicenseMessage message )
        {
            this.Message = message;
        }

        [Obfuscation( Exclude = true )]
        public LicenseMessage Message
        {
            get;
            private set;
        }
    }
}
