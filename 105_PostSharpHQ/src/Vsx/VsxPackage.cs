/*
 * Holds an immutable description of a VS extension package: its identity, install scope, key file,
 * where to get it (a search term or a local VSIX file) and its version requirements. The
 * constructor requires at least one of the two sources, and the two checks then compare detected
 * VS versions against the stored requirements.
 */
using System;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;

namespace PostSharp.HQ.Vsx
{
    [Immutable]
    internal sealed class VsxPackage
    {
        public VsxPackage(string id, string name, bool allUsers, string keyFileName, Version requiredVersion, string searchTerm, string localVsixFileName, Version requiredVsSkuVersion, Version minimalVsUpdateUpdateVersion)
        {
            // A package with neither source is rejected, but any other argument may be null or
            // empty.
            if (string.IsNullOrEmpty(searchTerm) && string.IsNullOrEmpty(localVsixFileName))
            {
                throw new ArgumentException("At least one of searchTerm or localVsixFileName arguments has to be specified.");
            }

            this.Id = id;
            this.Name = name;
            this.AllUsers = allUsers;
            this.KeyFileName = keyFileName;
            this.RequiredVersion = requiredVersion;
            this.SearchTerm = searchTerm;
            this.LocalVsixFileName = localVsixFileName;
            this.RequiredVsSkuVersion = requiredVsSkuVersion;
            this.MinimalVsUpdateVersion = minimalVsUpdateUpdateVersion;
        }

        public string KeyFileName { get; private set; }
        [Reference]
        public Version RequiredVersion { get; private set; }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public bool AllUsers { get; private set; }
        public string SearchTerm { get; private set; }
        [Reference]
        public Version MinimalVsUpdateVersion { get; private set; }
        public string LocalVsixFileName { get; private set; }
        [Reference]
        public Version RequiredVsSkuVersion { get; private set; }

        /// <summary>
        /// Version.Parse throws on a null or malformed string; "15.0" becomes major 15, minor 0.
        /// </summary>
        public bool IsVsSupported(string vsVersion) => this.IsVsSupported(Version.Parse(vsVersion));

        /// <summary>
        /// Build and revision are ignored, so a required 15.0 accepts 15.0.27130 but rejects 16.0.
        /// </summary>
        public bool IsVsSupported(Version vsVersion)
        {
            // Major and minor versions must be equal.
            return vsVersion.Major == this.RequiredVsSkuVersion.Major && vsVersion.Minor == this.RequiredVsSkuVersion.Minor;
        }

        public bool IsVsUpdateSufficient(Version detectedVsUpdateVersion)
        {
            // An unknown detected update or no minimum counts as sufficient.
            if (detectedVsUpdateVersion == null || this.MinimalVsUpdateVersion == null)
            {
                return true;
            }

            // With a minimum of 15.5, a detected 15.4 fails and 15.5 passes.
            return this.MinimalVsUpdateVersion <= detectedVsUpdateVersion;
        }
    }
}
