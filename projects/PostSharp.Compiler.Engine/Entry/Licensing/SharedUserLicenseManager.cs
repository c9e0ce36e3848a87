using System;
using System.Collections.Generic;

namespace PostSharp.Sdk.Extensibility.Licensing
{
    /// <summary>
    /// The user licences of the process, shared by reference between its application domains (the primary domain
    /// holds it; child domains reach it through the host service container).
    /// </summary>
    public sealed class SharedUserLicenseManager : MarshalByRefObject
    {
        private readonly List<UserLicense> userLicenses = new List<UserLicense>();

        /// <summary>
        /// Gets the licence strings loaded so far (none is verified here: verification happens when a feature asks
        /// for a licence).
        /// </summary>
        public IList<UserLicense> UserLicenses => this.userLicenses;

        internal object Sync { get; } = new object();

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }

    /// <summary>
    /// A licence string as the user gave it, with where it came from.
    /// </summary>
    [Serializable]
    public sealed class UserLicense
    {
        public UserLicense( string licenseString, LicenseSource source, string sourceDescription, bool isLicenseServer )
        {
            this.LicenseString = licenseString;
            this.Source = source;
            this.SourceDescription = sourceDescription;
            this.IsLicenseServer = isLicenseServer;
        }

        public string LicenseString { get; }

        public LicenseSource Source { get; }

        public string SourceDescription { get; }

        public bool IsLicenseServer { get; }
    }
}
