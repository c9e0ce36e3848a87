using System;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// A message of the licence manager to the user (an invalid key, an expiring evaluation…); the host shows it at
    /// most once per <see cref="Frequency"/>.
    /// </summary>
    [Serializable]
    public sealed class LicenseMessage
    {
        public LicenseMessage( LicenseMessageKind kind, string text, SeverityType severity, TimeSpan frequency )
        {
            this.Kind = kind;
            this.Text = text;
            this.Severity = severity;
            this.Frequency = frequency;
        }

        public LicenseMessageKind Kind { get; }

        public string Text { get; }

        public SeverityType Severity { get; }

        public TimeSpan Frequency { get; }

        public override string ToString() => this.Text;
    }
}
