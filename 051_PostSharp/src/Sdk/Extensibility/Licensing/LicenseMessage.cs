/*
 * Holds one license notice: display text, a severity and a repeat frequency. Only internal code
 * can construct it, the values can't be changed from outside afterwards, and ToString returns just
 * the text.
 */
using System;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    [Serializable]
    [Obfuscation( Exclude = true )]
    internal sealed class LicenseMessage
    {
        internal LicenseMessage( string text, SeverityType severity, TimeSpan frequency )
        {
            this.Text = text;
            this.Severity = severity;
            this.Frequency = frequency;
        }

        public override string ToString()
        {
            return this.Text;
        }

        [Obfuscation( Exclude = true )]
        public string Text { [Obfuscation( Exclude = true )] get; private set; }

        [Obfuscation( Exclude = true )]
        public SeverityType Severity { [Obfuscation( Exclude = true )] get; private set; }

        /// <summary>
        /// The frequency is kept exactly as given; nothing in this class checks or interprets it.
        /// </summary>
        [Obfuscation( Exclude = true )]
        public TimeSpan Frequency { [Obfuscation( Exclude = true )] get; private set; }
    }
}
