namespace PostSharp.HQ.Vsx
{
    using System;

    /// <summary>
    /// Definition of a Vsx package.
    /// </summary>
    internal sealed class VsxPackage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="VsxPackage"/> class.
        /// </summary>
        /// <param name="id">Id of the package in the gallery.</param>
        /// <param name="name">Name of the package (arbitrary).</param>
        /// <param name="allUsers">A value indicating whether the package should be installed for all users.</param>
        /// <param name="requiredVersion">The minimal version of the package.</param>
        /// <param name="searchTerm">The search term that should find the <paramref name="id"/> in the Visual Studio gallery.</param>
        /// <param name="keyFileName">Relative path to the license key to be installed in the Licenses folder.</param>
        /// <param name="localVsixFileName">The path to a local .vsix installator to be used as a constant alternative to the gallery.</param>
        /// <param name="requiredVsSkuVersion">The version of the Visual Studio edition that the Vsx package operates on (11.0 designates Visual Studio 2012).</param>
        /// <param name="minimalVsUpdateUpdateVersion">The version of the minimal Visual Studio version required by the extension.</param>
        public VsxPackage(string id, string name, bool allUsers, string keyFileName, Version requiredVersion, string searchTerm, string localVsixFileName, Version requiredVsSkuVersion, Version minimalVsUpdateUpdateVersion)
        {
            if (string.IsNullOrEmpty(searchTerm) && string.IsNullOrEmpty(localVsixFileName))
            {
                throw new ArgumentException(
                    "At least one of searchTerm or localVsixFileName arguments has to be specified.");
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

        /// <summary>
        /// Gets required version (or greater) of the Vsx.
        /// </summary>
        public Version RequiredVersion { get; private set; }
        
        /// <summary>
        /// Gets the Id of the Vsx in the gallery.
        /// </summary>
        public string Id { get; private set; }

        /// <summary>
        /// Gets user-friendly name of the Vsx.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the package should be installed for all users.
        /// </summary>
        public bool AllUsers { get; private set; }

        /// <summary>
        /// Gets the search term that unambiguously finds the right Vsx in the gallery. 
        /// </summary>
        public string SearchTerm { get; private set; }

        /// <summary>
        /// Gets the minimal version of Visual Studio that is required for this Vsx. Can be <c>null</c> if there is no restriction.
        /// </summary>
        public Version MinimalVsUpdateVersion { get; private set; }

        /// <summary>
        /// Gets the path to a local .vsix installator to be used as a constant alternative to the gallery. Can be <c>null</c> is not used and not set.
        /// </summary>
        public string LocalVsixFileName { get; private set; }

        /// <summary>
        /// Gets the version of the Visual Studio edition that the Vsx package operates on. Cannot be <c>null</c>.
        /// </summary>
        public Version RequiredVsSkuVersion { get; private set; }

        /// <summary>
        /// Indicates whether the given Visual Studio version is supported for this extension.
        /// </summary>
        /// <param name="vsVersion">Visual studio version, i.e. 11.0 for VS 2012.</param>
        /// <returns><c>True</c> if the version is supported; <c>false</c> if not.</returns>
        public bool IsVsSupported(string vsVersion)
        {
            return this.IsVsSupported(Version.Parse(vsVersion));
        }

        /// <summary>
        /// Indicates whether the given Visual Studio version is supported for this extension.
        /// </summary>
        /// <param name="vsVersion">Visual studio version, i.e. 11.0 for VS 2012.</param>
        /// <returns><c>True</c> if the version is supported; <c>false</c> if not.</returns>
        public bool IsVsSupported(Version vsVersion)
        {
            return vsVersion.Major == this.RequiredVsSkuVersion.Major && vsVersion.Minor == this.RequiredVsSkuVersion.Minor;
        }

        /// <summary>
        /// Gets a value indicating whether the given VS version (i.e. the minor version number of the known VS updates) is sufficient for the extension to run. If no 
        /// requirement is set or the true value cannot be determined, we are playing safe and assume the requirements are met.
        /// </summary>
        /// <param name="detectedVsUpdateVersion">Detected version (i.e. the minor version number of the known VS updates) of the VS installation.</param>
        /// <returns><c>True</c> if the version is sufficient, <c>false</c> if not.</returns>
        public bool IsVsUpdateSufficient(Version detectedVsUpdateVersion)
        {
            if (detectedVsUpdateVersion == null || this.MinimalVsUpdateVersion == null)
            {
                // we are playing safe, assuming the extension will work if we can't detect the version.
                return true;
            }

            return this.MinimalVsUpdateVersion <= detectedVsUpdateVersion;
        }
    }
}
