/*
 * Wraps a LicenseConfiguration together with its registration manager and exposes both through
 * ILicenseConfiguration.
 */
using PostSharp.Settings.Abstractions;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Settings.PostSharpIL
{
    internal class LicenseConfigurationAdapter : ILicenseConfiguration
    {
        public LicenseConfiguration Underlying { get; }
        public string LicenseString => this.Underlying.LicenseString;
        /// <summary>
        /// A constant that does not depend on the wrapped configuration.
        /// </summary>
        public string Source => "PostSharp";

        public LicenseConfigurationAdapter(PostSharpLicenseRegistrationManager licenseManager, LicenseConfiguration underlying)
        {
            this.Manager = licenseManager;
            this.Underlying = underlying;
        }
        public ILicenseRegistrationManager Manager { get; }
        public bool IsLicenseServerUrl => this.Underlying.IsLicenseServerUrl;
        /// <summary>
        /// A new adapter is built on every read, and a missing underlying value comes back as null,
        /// so callers must check for null.
        /// </summary>
        public ILicenseLease LicenseLease => this.Underlying.LicenseLease == null ? null : new LicenseLeaseAdapter(this.Underlying.LicenseLease);
        public ILicense License => this.Underlying.License == null ? null : new LicenseAdapter(this.Underlying.License);
    }
}
