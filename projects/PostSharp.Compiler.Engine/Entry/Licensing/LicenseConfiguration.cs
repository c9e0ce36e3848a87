using System;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// A licence as given to the licence manager: a key, a licence-server URL, or one of the words the manager knows
    /// (<c>anonymous</c>, <c>(Evaluation)</c>), with where it came from.
    /// </summary>
    [Serializable]
    public sealed class LicenseConfiguration
    {
        internal LicenseConfiguration( string licenseString, LicenseSource source, string sourceDescription, bool isLicenseServerUrl )
        {
            this.LicenseString = licenseString;
            this.Source = source;
            this.SourceDescription = sourceDescription;
            this.IsLicenseServerUrl = isLicenseServerUrl;
        }

        public string LicenseString { get; }

        public LicenseSource Source { get; }

        /// <summary>
        /// Gets a text naming where the licence came from, for messages.
        /// </summary>
        public string SourceDescription { get; }

        public bool IsLicenseServerUrl { get; }

        public override string ToString() => this.LicenseString;
    }
}
