using System;
using System.Reflection;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// Where a licence string came from.
    /// </summary>
    public enum LicenseSource
    {
        Programmatic,
        CommandLine,
        CurrentUserRegistry,
        AllUsersRegistry,

        // A project file or postsharp.config (the IDE extension's licence scan, 034).
        Configuration
    }

    /// <summary>
    /// What a licence message is about.
    /// </summary>
    public enum LicenseMessageKind
    {
        Invalid,
        SubscriptionExpiring
    }

    /// <summary>
    /// A message of the licence manager for the user (shown by the host, and by the user interface at most once
    /// per <see cref="Frequency"/>). Serializable: it crosses application domains by value.
    /// </summary>
    [Serializable]
    [Obfuscation( Exclude = true )]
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

        public override string ToString()
        {
            return this.Text;
        }
    }

    /// <summary>
    /// Event data carrying a <see cref="LicenseMessage"/>.
    /// </summary>
    [Serializable]
    [Obfuscation( Exclude = true )]
    public sealed class LicenseEventArgs : EventArgs
    {
        public LicenseEventArgs( LicenseMessage message )
        {
            this.Message = message;
        }

        public LicenseMessage Message { get; }
    }

    /// <summary>
    /// The product and licence type reported in usage metrics.
    /// </summary>
    [Serializable]
    public sealed class ReportedLicense
    {
        public ReportedLicense( string licensedProduct, string licenseType )
        {
            this.LicensedProduct = licensedProduct;
            this.LicenseType = licenseType;
        }

        public string LicensedProduct { get; }

        public string LicenseType { get; }
    }
}
