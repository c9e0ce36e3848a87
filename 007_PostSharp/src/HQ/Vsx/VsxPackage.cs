/*
 * Describes one Visual Studio extension package: its identity, the key file whose file version
 * reveals the installed build, and the Visual Studio version and minimal update it targets.
 * Construction demands a search term or a local VSIX file name, and the Is* methods compare
 * detected Visual Studio versions with these stored requirements.
 */
namespace PostSharp.HQ.Vsx
{
    using System;

    internal sealed class VsxPackage
    {
        #region Members

        public string KeyFileName { get; private set; }

        public Version RequiredVersion { get; private set; }

        #endregion

        #region Properties

        public string Id { get; private set; }

        public string Name { get; private set; }

        public bool AllUsers { get; private set; }

        public string SearchTerm { get; private set; }

        public Version MinimalVsUpdateVersion { get; private set; }

        /// <summary>
        /// Full name of the VSIX file.
        /// </summary>
        public string LocalVsixFileName { get; private set; }

        /// <summary>
        /// Gets specific version of the visual studio in which package needs to be installed. If null package shall be installed into all installed versions of visual studio SKUs.
        /// </summary>
        public Version RequiredVsSkuVersion { get; private set; }

        #endregion

        #region Constructors

        public VsxPackage( string id, string name, bool allUsers, string keyFileName, Version requiredVersion, string searchTerm, string localVsixFileName, Version requiredVsSkuVersion, Version minimalVsUpdateUpdateVersion )
        {
            // Rejects a package with neither a search term nor a local VSIX file; every other
            // argument, versions included, may be null.
            if ( String.IsNullOrEmpty(searchTerm) && String.IsNullOrEmpty(localVsixFileName) )
            {
                throw new ArgumentException( "At least one of searchTerm or localVsixFileName arguments has to be specified." );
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

        #endregion

        public bool IsVsSupported( string vsVersion )
        {
            // Version.Parse throws on text with fewer than two components, such as "14".
            return this.IsVsSupported( Version.Parse( vsVersion ) );
        }

        public bool IsVsSupported( Version vsVersion )
        {
            // Only major and minor are compared: a detected 14.0.25420 matches a required 14.0,
            // while a detected 12.0 does not.
            return vsVersion.Major == this.RequiredVsSkuVersion.Major && vsVersion.Minor == this.RequiredVsSkuVersion.Minor;
        }

        public bool IsVsUpdateSufficient( Version detectedVsUpdateVersion )
        {
            // An undetected update version or a package without an update requirement counts as
            // sufficient, so in either case the check passes.
            if ( detectedVsUpdateVersion == null || this.MinimalVsUpdateVersion == null )
            {
                return true;
            }

            return this.MinimalVsUpdateVersion <= detectedVsUpdateVersion;
        }
    }
}
