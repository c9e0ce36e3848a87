/*
 * Answers Visual Studio and extension installation questions from the Windows registry and the
 * file system. An IDE counts as installed only when it has a registry key, devenv.exe in its
 * InstallDir, and an edition servicing key with Install set to 1. Extension versions come from the
 * per-user EnabledExtensions values and from key files under the IDE's Extensions folder. Both
 * sources are filtered by a manifest check and by the PendingDeletions list. Results sit in static
 * dictionaries for the life of the process, and nothing removes an entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
namespace PostSharp.HQ.Vsx
{
    class VsxRepository2 : IVsxInstallationChecker
    {
        /// <summary>
        /// Format string that takes the Visual Studio version, e.g. "14.0"; it is read under
        /// HKEY_CURRENT_USER.
        /// </summary>
        const string enabledExtensionsRegistryKey = @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions";

        /// <summary>
        /// Keyed by "vsVersion-id-minimalVersion". An extension installed after the first query for
        /// a key is not seen.
        /// </summary>
        static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();
        /// <summary>
        /// Keyed by "id-vsVersion". It holds the combined registry and file versions, so both
        /// sources are scanned once per pair.
        /// </summary>
        static readonly Dictionary<string, Version[]> installedVsxVersionCache = new Dictionary<string, Version[]>();
        static readonly Dictionary<string, Version> visualStudioUpdateCache = new Dictionary<string, Version>();
        /// <summary>
        /// Edition subkey names under the servicing key. GetVisualStudioEditions picks one set by
        /// version, and matching ignores case.
        /// </summary>
        static readonly ISet<string> vs10Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "VSTSCore", "VSTDCore", "PROCore" };
        static readonly ISet<string> vs11Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "ultimate", "premium", "professional" };
        static readonly ISet<string> vs14Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "pro", "enterprise", "community" };

        public bool IsVisualStudioInstalled( string version )
        {
            try
            {
                RegistryKey key = GetIdeRegistryKey( version );

                if ( key == null )
                {
                    return false;
                }

                // Check if the IDE is installed.
                using ( key )
                {
                    var installDir = key.GetValue( "InstallDir" ) as string;

                    if ( string.IsNullOrEmpty( installDir ) )
                    {
                        return false;
                    }

                    if ( !File.Exists( Path.Combine( installDir, "devenv.exe" ) ) )
                    {
                        return false;
                    }
                }

                // Versions other than 10.0, 11.0, 12.0 and 14.0 have no edition set, so they are
                // never reported installed here; that includes "15.0" from VsVersions.
                ISet<string> editions = GetVisualStudioEditions( version );

                if ( editions == null )
                {
                    return false;
                }

                // A 64-bit process (IntPtr.Size 8) must name Wow6432Node explicitly, while a
                // 32-bit process is redirected there by the registry. The path starts with a
                // backslash because it is appended to the hive name.
                string editionRegistryKeyParent = ( IntPtr.Size == 4
                    ? @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\"
                    : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\" ) + version + @"\";

                foreach ( string edition in editions )
                {
                    // Registry.GetValue takes a full name such as
                    // HKEY_LOCAL_MACHINE\SOFTWARE\...\Servicing\14.0\pro. It yields null when the
                    // key is absent and the default 0 when Install is missing, and neither equals
                    // 1; the first edition with Install 1 ends the search.
                    int? install = (int?) Registry.GetValue(
                        Registry.LocalMachine + editionRegistryKeyParent + edition,
                        "Install",
                        0 );

                    if ( install == 1 )
                    {
                        return true;
                    }
                }

                return false;
            }
            catch ( System.Security.SecurityException )
            {
                // Lack of permission to read these keys is treated as not installed.
                return false;
            }
        }

        static ISet<string> GetVisualStudioEditions( string version )
        {
            ISet<string> editions;
            switch ( version )
            {
                default:
                    return null;

                case "10.0":
                    editions = vs10Editions;
                    break;

                case "11.0":
                case "12.0":
                    editions = vs11Editions;
                    break;

                case "14.0":
                    editions = vs14Editions;
                    break;
            }
            return editions;
        }

        /// <summary>
        /// Returns null when the key is missing; otherwise the caller owns the key and must dispose
        /// it.
        /// </summary>
        public static RegistryKey GetIdeRegistryKey( string version )
        {
            // Open the registry key.
            string registryKeyName = ( IntPtr.Size == 4
                ? @"SOFTWARE\Microsoft\VisualStudio\"
                : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\" ) + version;

            return Registry.LocalMachine.OpenSubKey( registryKeyName );
        }

        /// <summary>
        /// Only the key's name is used: RegistryKey.ToString gives its full path, and
        /// Registry.GetValue reads Setup\VS below it. Returns null when the key or value is missing
        /// or the value is not a string.
        /// </summary>
        public static string GetIdeDirectory( RegistryKey applicationRegistryRoot )
        {
            return Registry.GetValue( applicationRegistryRoot + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
        }


        public static string GetIdeDirectory( string version )
        {
            RegistryKey key = GetIdeRegistryKey( version );
            if ( key == null )
                return null;

            // The key is opened only to confirm it exists and to get its full name, and it is
            // closed once the value is read.
            using ( key )
            {
                return Registry.GetValue( key + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
            }
        }

        public static string FindVsixInstaller()
        {
            /* vsixinstaller.exe existence is independant from Visual Studio edition (Express or Shell could not be installed).
             * Let's suppose the last Visual Studio version (via remplacement policy) is the most recent vsixinstaller.exe.
             * At worst we would have found an older vsixinstaller.exe version, and this older version should be able to install the current version of vsix file in the most recent environmment.*/
            string ideDirectory = null;

            // Look for the IDE installation.
            foreach ( string version in VsxPackageChecker.VsVersions.OrderByDescending( s => s ) ) 
            {
                // Versions are tried newest first by string order: 15.0, 14.0, 12.0, 11.0. The
                // first one with an EnvironmentDirectory wins, and older ones are not tried even
                // if that directory lacks VsixInstaller.exe.
                ideDirectory = GetIdeDirectory( version );

                if ( ideDirectory != null )
                {
                    break;
                }
            }

            if ( ideDirectory == null )
            {
                // shell installations are known to break the above detection method,
                // but these are of no use for our case
                return null;
            }

            string vsixInstallerPath = Path.Combine( ideDirectory, "VsixInstaller.exe" );


            if ( !File.Exists( vsixInstallerPath ) )
                return null;

            return vsixInstallerPath;
        }

        /// <summary>
        /// Enumerable.Max over Version values returns null for an empty sequence, so null means
        /// nothing was found; duplicate entries from the two sources do not change the result.
        /// </summary>
        public Version GetVsxInstalledVersion( string vsVersion, VsixPackageRequirement package )
        {
            // There can be multiple installation of different versions of the VSX packages, so let's look for the most recent one.
            return GetVsxInstalledVersions( vsVersion, package ).Max();
        }



        IEnumerable<Version> GetVsxInstalledVersions( string vsVersion, VsixPackageRequirement package )
        {
            // Example key: "<package id>-14.0". The pending-deletion list is read once for both
            // scans, and ToArray runs the lazy registry scan to the end before caching.
            var key = String.Format( "{0}-{1}", package.Id, vsVersion );

            Version[] versions;
            if ( !installedVsxVersionCache.TryGetValue( key, out  versions ) )
            {
                var pendingDeletionDirectories = GetPendingDeletionDirectories( vsVersion );
                versions =
                    GetVsxInstalledVersionsFromRegistry( vsVersion, package.Id, enabledExtensionsRegistryKey, pendingDeletionDirectories )
                    .Concat( GetVsxInstalledVersionsFromFile( vsVersion, package.KeyFileName, pendingDeletionDirectories ) ).ToArray();
                installedVsxVersionCache[key] = versions;
            }

            return versions;
        }

        public bool IsVsxInstalled( string vsVersion, VsixPackageRequirement package, Version minimalVersion )
        {
            var key = String.Format( "{0}-{1}-{2}", vsVersion, package.Id, minimalVersion );
            bool result;
            if ( !enabledVsxVersionCache.TryGetValue( key, out result ) )
            {
                result = GetVsxInstalledVersions( vsVersion, package ).Any( v => v >= minimalVersion );
                enabledVsxVersionCache.Add( key, result );
            }

            return result;
        }

        static IEnumerable<Version> GetVsxInstalledVersionsFromRegistry(
            string vsVersion, string id, string key,
            List<string> pendingDeletionDirectories )
        {
            // Example: Software\Microsoft\VisualStudio\14.0\ExtensionManager\EnabledExtensions.
            var keyName = string.Format( key, vsVersion );
            using ( RegistryKey keyConfig = Registry.CurrentUser.OpenSubKey( keyName, false ) )
            {
                if ( keyConfig != null )
                {
                    foreach ( var valueName in keyConfig.GetValueNames() )
                    {
                        var value = keyConfig.GetValue( valueName ) as string;
                        // Value names look like "<id>,<version>", and the data is the extension's
                        // directory. The comma after the id stops a longer id with the same prefix
                        // from matching, and case is ignored. The directory must hold a manifest
                        // and must not be queued for deletion.
                        if ( value != null && valueName.StartsWith( id + ",", StringComparison.OrdinalIgnoreCase ) &&
                             ManifestExists( value ) && !IsDeletionPending( pendingDeletionDirectories, value ) )
                        {
                            Version version;
                            var array = valueName.Substring( id.Length + 1 );
                            try
                            {
                                version = new Version( array );
                            }
                            catch ( Exception )
                            {
                                continue;
                            }

                            yield return version;
                        }
                    }
                }
            }
        }

        static List<string> GetPendingDeletionDirectories( string vsVersion )
        {
            var pendingDeletionDirectories = new List<string>();
            RegistryKey keyConfig = Registry.CurrentUser.OpenSubKey(
                String.Format( @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\PendingDeletions", vsVersion ),
                false );
            if ( keyConfig != null )
            {
                try
                {
                    foreach ( string valueName in keyConfig.GetValueNames() )
                    {
                        var value = keyConfig.GetValue( valueName ) as string;
                        if ( value != null )
                            pendingDeletionDirectories.Add( value.TrimEnd( '\\' ).ToLowerInvariant() );
                    }
                }
                finally
                {
                    keyConfig.Close();
                }

            }

            return pendingDeletionDirectories;
        }

        static IEnumerable<Version> GetVsxInstalledVersionsFromFile( string vsVersion, string keyFileName,
                                                                     List<string> pendingDeletionDirectories, int recursiveLevel = 3 )
        {
            var installedVersions = new List<Version>( 8 );

            var ideDirectory = GetIdeDirectory( vsVersion );

            if ( ideDirectory == null )
            {
                return Enumerable.Empty<Version>();
            }

            var vsExtensionsDirectory = Path.Combine( ideDirectory, "Extensions" );
            if ( !Directory.Exists( vsExtensionsDirectory ) )
            {
                // Visual Studio is installed but no extension is present.
                return Enumerable.Empty<Version>();
            }

            // With the default recursiveLevel of 3, directories up to three levels below
            // Extensions are examined.
            GetVsxInstalledVersionsFromFileImpl( keyFileName, vsExtensionsDirectory, recursiveLevel, pendingDeletionDirectories, installedVersions );

            return installedVersions;
        }

        static void GetVsxInstalledVersionsFromFileImpl( string keyFileName, string parentDirectory, int recursiveLevel,
                                                         List<string> pendingDeletionDirectories, List<Version> installedVersions )
        {
            foreach ( var currentDirectory in Directory.GetDirectories( parentDirectory ) )
            {
                // A directory queued for deletion is skipped together with everything below it.
                if ( !IsDeletionPending( pendingDeletionDirectories, currentDirectory ) )
                {
                    // Check if the directory is directly locating the package.
                    if ( ManifestExists( currentDirectory ) )
                    {
                        var keyFilePath = Path.Combine( currentDirectory, keyFileName );
                        // Each directory holding both a manifest and the key file adds one
                        // version, built from the key file's four file-version fields; any error
                        // while reading it is ignored.
                        if ( File.Exists( keyFilePath ) )
                        {
                            try
                            {
                                var versionInfo = FileVersionInfo.GetVersionInfo( keyFilePath );
                                var version = new Version( versionInfo.FileMajorPart, versionInfo.FileMinorPart,
                                                           versionInfo.FileBuildPart, versionInfo.FilePrivatePart );
                                installedVersions.Add( version );
                            }
                            catch ( Exception )
                            {
                            }
                        }
                    }

                    // Recurse.
                    if ( recursiveLevel > 1 )
                    {
                        // Each call lowers recursiveLevel by one, and a call at level 1 scans its
                        // own subdirectories but goes no deeper.
                        GetVsxInstalledVersionsFromFileImpl( keyFileName, currentDirectory, recursiveLevel - 1,
                                                             pendingDeletionDirectories, installedVersions );
                    }
                }
            }
        }

        static bool IsDeletionPending( List<string> pendingDeletionDirectories, string directory )
        {
            if ( pendingDeletionDirectories.Contains( directory.TrimEnd( '\\' ).ToLowerInvariant() ) )
                return true;
            else
                return false;
        }

        /// <summary>
        /// A directory counts as an extension install only if it contains extension.vsixmanifest.
        /// </summary>
        static bool ManifestExists( string directory )
        {
            if ( !File.Exists( Path.Combine( directory, "extension.vsixmanifest" ) ) )
                return false;
            else
                return true;
        }

        /// <summary>
        /// Reads UpdateVersion from the devenv servicing key of the major.minor SKU; e.g.
        /// 14.0.23107.0 looks under Servicing\14.0\devenv.
        /// </summary>
        public Version GetVsUpdateVersion( Version skuVersion )
        {
            string skuVersionString = skuVersion.ToString();
            Version version;

            if ( visualStudioUpdateCache.TryGetValue( skuVersionString, out version ) )
                return version;

            string prefix = IntPtr.Size == 4
                ? @"SOFTWARE\Microsoft\DevDiv\vs\Servicing\"
                : @"SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\";
            string key = prefix + skuVersion.ToString( 2 ) + @"\devenv";

            var devenvKey = Registry.LocalMachine.OpenSubKey( key );
            // Failed lookups return null without being cached, so they read the registry again on
            // the next call.
            if ( devenvKey == null )
                return null;

            var versionString = devenvKey.GetValue( "UpdateVersion" ) as string;
            if ( versionString == null )
                return null;

            if ( !Version.TryParse( versionString, out version ) )
                return null;

            visualStudioUpdateCache.Add( skuVersionString, version );
            return version;
        }
    }
}
