/*
 * Works out whether a given Visual Studio version is installed and which versions of a VSIX
 * package are installed into it, by reading the Windows registry and scanning extension folders.
 * Visual Studio counts as installed only if the IDE registry key points to a folder holding
 * devenv.exe and one of the version's edition servicing keys has Install set to 1. Package
 * versions come from two sources joined together: HKCU EnabledExtensions value names, and the file
 * version of a key file in manifest-bearing folders under the IDE Extensions folder. Both sources
 * drop folders listed as pending deletion. Results are kept in static dictionaries shared by every
 * instance, and nothing here ever removes an entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace PostSharp.HQ.Vsx
{
    internal class VsxRepository : IVsxRepository
    {
        /// <summary>
        /// A format string: {0} is filled with the Visual Studio version, such as "12.0", and the
        /// result is opened under HKCU.
        /// </summary>
        private const string enabledExtensionsRegistryKey =
            @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions";

        /// <summary>
        /// Keyed by "vsVersion-packageId-minimalVersion", holding the answer IsVsxInstalled
        /// computed for that triple.
        /// </summary>
        private static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();

        /// <summary>
        /// Keyed by "packageId-vsVersion" (the reverse order of the key above), holding every
        /// version found for that pair, possibly none.
        /// </summary>
        private static readonly Dictionary<string, Version[]> installedVsxVersionCache =
            new Dictionary<string, Version[]>();

        /// <summary>
        /// Keyed by the full SKU version string; only successful lookups are stored, so a failed
        /// lookup reads the registry again on the next call.
        /// </summary>
        private static readonly Dictionary<string, Version> visualStudioUpdateCache = new Dictionary<string, Version>();

        /// <summary>
        /// Edition subkey names probed under the servicing key for version 10.0; the loop in
        /// IsVisualStudioInstalled uses the names exactly as written here.
        /// </summary>
        private static readonly ISet<string> vs10Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
                                                           {"VSTSCore", "VSTDCore", "PROCore"};

        private static readonly ISet<string> vs11Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
                                                           {"ultimate", "premium", "professional"};

        private static readonly ISet<string> vs14Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
                                                           {"pro", "enterprise", "community"};

        /// <summary>
        /// Returns true only when the IDE key, its InstallDir value, devenv.exe in that folder and
        /// at least one edition Install flag all check out; any missing piece yields false.
        /// </summary>
        public bool IsVisualStudioInstalled( string version )
        {
            try
            {
                using ( RegistryKey ideRegistryKey = GetIdeRegistryKey( version ) )
                {
                    if ( ideRegistryKey == null )
                    {
                        // This Visual Studio version is not installed.
                        return false;
                    }

                    // The "as string" cast gives null when the value is absent or is not a string,
                    // and both cases fall into the next check.
                    string installDir = ideRegistryKey.GetValue( "InstallDir" ) as string;

                    if ( string.IsNullOrEmpty( installDir ) )
                    {
                        TraceUtility.TraceInformation(
                            "Value 'InstallDir' was not found in the registry key '{0}'.", ideRegistryKey );
                        return false;
                    }

                    if ( !File.Exists( Path.Combine( installDir, "devenv.exe" ) ) )
                    {
                        TraceUtility.TraceInformation(
                            "File 'devenv.exe' was not found in the directory '{0}'.", installDir );
                        return false;
                    }
                }
                
                // Unrecognized versions give null here, so they are reported as not installed even
                // when devenv.exe was found.
                ISet<string> editions = GetVisualStudioEditions( version );

                if ( editions == null )
                {
                    return false;
                }

                // The leading backslash is needed because this is appended to
                // Registry.LocalMachine, whose string form is the hive name. A 64-bit process uses
                // the Wow6432Node path to reach the 32-bit registry view.
                string rootKey = IntPtr.Size == 4
                                      ? @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\"
                                      : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\";

                // Dev11 and Dev14 add a different registry key for each edition, but not Dev10. Dev13 does not exist.

                foreach ( string edition in editions )
                {
                    // For "14.0" and "enterprise" in a 64-bit process this reads
                    // HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\14.0\enterprise.
                    // Registry.GetValue returns the default 0 when the value is missing and null
                    // when the key is missing.
                    int? result
                        = (int?)
                          Registry.GetValue(
                              Registry.LocalMachine + rootKey + version + @"\" + edition,
                              "Install",
                              0 );

                    // A null result compares unequal to 1, so a missing edition key counts as not
                    // installed; the first edition found with the flag set ends the search.
                    if ( result == 1 )
                    {
                        TraceUtility.TraceInformation(
                            "Detected installation of Visual Studio {0} {1}.", version, edition );
                        return true;
                    }
                }

                // Visual Studio is not installed.
                return false;
            }
            catch ( SecurityException sex )
            {
                // If we don't have suifficient access rights, give up.
                TraceUtility.TraceInformation( sex.Message );
                return false;
            }
        }

        /// <summary>
        /// Maps a version string to the edition names to probe; 12.0 reuses the 11.0 set. Unknown
        /// versions are traced and return null.
        /// </summary>
        private static ISet<string> GetVisualStudioEditions( string version )
        {
            switch ( version )
            {
                case "10.0":
                    return vs10Editions;
                case "11.0":
                case "12.0":
                    return vs11Editions;

                case "14.0":
                    return vs14Editions;

                default:
                    TraceUtility.TraceInformation( "Unrecognized Visual Studio version: '{0}'.", version );
                    return null;
            }
        }

        /// <summary>
        /// Returns the opened key, or null when it is absent; the caller owns the returned key and
        /// must dispose it. For "12.0" in a 64-bit process the path is
        /// SOFTWARE\Wow6432Node\Microsoft\VisualStudio\12.0.
        /// </summary>
        public static RegistryKey GetIdeRegistryKey( string version )
        {
            string registryKey = ( IntPtr.Size == 4
                                       ? @"SOFTWARE\Microsoft\VisualStudio\"
                                       : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\" ) + version;

            RegistryKey applicationRegistryRoot = Registry.LocalMachine.OpenSubKey( registryKey );

            if ( applicationRegistryRoot == null )
            {
                TraceUtility.TraceInformation( @"Registry key 'HKLM\{0}' does not exist.", registryKey );
            }

            return applicationRegistryRoot;
        }

        /// <summary>
        /// Builds the full path from the key's string form and reads it through Registry.GetValue,
        /// so the key must be non-null. The key is left open for the caller to dispose.
        /// </summary>
        public static string GetIdeDirectory( RegistryKey applicationRegistryRoot )
        {
            return
                Registry.GetValue(
                    applicationRegistryRoot.ToString() + @"\Setup\VS",
                    "EnvironmentDirectory",
                    null ) as string;
        }

        /// <summary>
        /// Opens and disposes the IDE key itself. It returns null when either the key or the
        /// EnvironmentDirectory value is missing.
        /// </summary>
        public static string GetIdeDirectory( string version )
        {
            using ( RegistryKey applicationRegistryRoot = GetIdeRegistryKey( version ) )
            {
                if ( applicationRegistryRoot == null )
                {
                    return null;
                }

                return
                    Registry.GetValue(
                        applicationRegistryRoot + @"\Setup\VS",
                        "EnvironmentDirectory",
                        null ) as string;
            }
        }

        public static string FindVsixInstaller()
        {
            string vsDir = null;

            // Versions are tried in descending string order. The first version whose IDE folder is
            // recorded is used, even if the installer file later turns out to be absent there.
            foreach ( string vsVersion in VsxUtilities.VsVersions.OrderByDescending( s => s ) )
            {
                vsDir = GetIdeDirectory( vsVersion );
                if ( vsDir != null )
                {
                    break;
                }
            }

            if ( vsDir == null )
            {
                return null;
            }

            string installerFile = Path.Combine( vsDir, "VsixInstaller.exe" );

            if ( !File.Exists( installerFile ) )
            {
                TraceUtility.TraceInformation( "File '{0}' does not exist.", installerFile );
                return null;
            }

            return installerFile;
        }

        /// <summary>
        /// Enumerable.Max over reference-type Version objects returns null when no version was
        /// found.
        /// </summary>
        public Version GetVsxInstalledVersion( string vsVersion, VsxPackage package )
        {
            return GetVsxInstalledVersions( vsVersion, package ).Max();
        }

        private IEnumerable<Version> GetVsxInstalledVersions( string vsVersion, VsxPackage package )
        {
            // For package id "P" and Visual Studio "12.0" the key is "P-12.0".
            string cacheKey = string.Format( "{0}-{1}", package.Id, vsVersion );

            Version[] installedVersions;
            if ( !installedVsxVersionCache.TryGetValue( cacheKey, out installedVersions ) )
            {
                // We need to exclude files that are scheduled to be deleted.
                List<string> pendingDeletionDirectories = GetPendingDeletionDirectories( vsVersion );

                // ToArray runs the lazy registry iterator right away, so the registry key is read
                // and closed before the array is cached. A version reported by both sources
                // appears twice.
                installedVersions =
                    GetVsxInstalledVersionsFromRegistry( vsVersion, package.Id, enabledExtensionsRegistryKey,
                                                         pendingDeletionDirectories )
                        .Concat(
                            GetVsxInstalledVersionsFromFile( vsVersion, package.KeyFileName,
                                                             pendingDeletionDirectories ) )
                        .ToArray();

                installedVsxVersionCache[cacheKey] = installedVersions;
            }

            return installedVersions;
        }

        public bool IsVsxInstalled( string vsVersion, VsxPackage package, Version minimalVersion )
        {
            // The minimal version is turned into text with Version.ToString, so "4.0" and "4.0.0"
            // give different keys.
            string cacheKey = string.Format( "{0}-{1}-{2}", vsVersion, package.Id, minimalVersion );

            bool result;
            if ( enabledVsxVersionCache.TryGetValue( cacheKey, out result ) )
            {
                TraceUtility.TraceInformation( "Value found in cache: {0}={1}", cacheKey, result );
            }
            else
            {
                result = this.GetVsxInstalledVersions( vsVersion, package ).Any( v => v >= minimalVersion );
                enabledVsxVersionCache.Add( cacheKey, result );
            }

            return result;
        }

        /// <summary>
        /// This is a lazy iterator, so the registry is only opened once it is enumerated. Each
        /// value name has the form "id,version" and its data is the extension's install folder.
        /// </summary>
        private static IEnumerable<Version> GetVsxInstalledVersionsFromRegistry( string vsVersion, string id,
                                                                                string key,
                                                                                List<string>
                                                                                    pendingDeletionDirectories )
        {
            // The key argument is a format string that takes the Visual Studio version.
            string subKeyName = string.Format( key, vsVersion );
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey( subKeyName, false );

            if ( subKey == null )
            {
                TraceUtility.TraceInformation( "Registry key HKCU\\{0} does not exist.", subKeyName );
            }
            else
            {
                using ( subKey )
                {
                    // Not optimal enumeration, but convenient.
                    foreach ( string valueName in subKey.GetValueNames() )
                    {
                        string value = subKey.GetValue( valueName ) as string;
                        TraceUtility.TraceInformation( "Inspecting value name '{0}'='{1}'.", valueName, value );

                        if ( value == null )
                        {
                            TraceUtility.TraceInformation( "Registry value is null." );
                            continue;
                        }

                        // The trailing comma stops id "Foo" from matching "FooBar,1.0". The value
                        // data must be a folder that holds a manifest and is not pending deletion.
                        if ( !valueName.StartsWith( id + ",", StringComparison.OrdinalIgnoreCase )
                             || !ManifestExists( value )
                             || IsDeletionPending( pendingDeletionDirectories, value ) )
                        {
                            continue;
                        }

                        // For value name "Foo,3.2.1" and id "Foo" this yields "3.2.1".
                        string versionString = valueName.Substring( id.Length + 1 );

                        Version version;

                        try
                        {
                            // The Version constructor throws on malformed text; such entries are
                            // logged and skipped, not treated as fatal.
                            version = new Version( versionString );
                        }
                        catch ( Exception )
                        {
                            TraceUtility.TraceWarning(
                                string.Format( "Cannot parse the version string '{0}'.", versionString ) );
                            continue;
                        }

                        yield return version;
                    }
                }
            }
        }

        /// <summary>
        /// Returns an empty list when the PendingDeletions key is absent.
        /// </summary>
        private static List<string> GetPendingDeletionDirectories( string vsVersion )
        {
            List<string> pendingDeletionDirectories = new List<string>();

            string subKeyName = string.Format( @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\PendingDeletions",
                                               vsVersion );
            RegistryKey subKey = Registry.CurrentUser.OpenSubKey( subKeyName, false );

            if ( subKey != null )
            {
                try
                {
                    foreach ( string valueName in subKey.GetValueNames() )
                    {
                        var value = subKey.GetValue( valueName ) as string;
                        TraceUtility.TraceInformation( "Pending deletion: {0}={1}", valueName, value );

                        if ( value != null )
                        {
                            // Trailing backslashes are trimmed and the text is lower-cased so that
                            // IsDeletionPending matches paths regardless of case or a trailing
                            // separator.
                            pendingDeletionDirectories.Add( value.TrimEnd( '\\' ).ToLowerInvariant() );
                        }
                    }
                }
                finally
                {
                    subKey.Close();
                }
            }

            return pendingDeletionDirectories;
        }

        /// <summary>
        /// Returns an empty sequence when the IDE folder is unknown or has no Extensions subfolder.
        /// Otherwise it searches up to recursiveLevel levels of folders below Extensions.
        /// </summary>
        private static IEnumerable<Version> GetVsxInstalledVersionsFromFile( string vsVersion, string keyFileName,
                                                                            List<string> pendingDeletionDirectories,
                                                                            int recursiveLevel = 3 )
        {
            List<Version> installedVersions = new List<Version>( 8 );

            string ideDir = GetIdeDirectory( vsVersion );

            if ( ideDir == null )
            {
                return Enumerable.Empty<Version>();
            }

            string extensionDir = Path.Combine( ideDir, "Extensions" );

            if ( !Directory.Exists( extensionDir ) )
            {
                return Enumerable.Empty<Version>();
            }

            GetVsxInstalledVersionsFromFileImpl(
                keyFileName, extensionDir, recursiveLevel, pendingDeletionDirectories, installedVersions );
            return installedVersions;
        }

        /// <summary>
        /// Walks the tree depth-first and adds versions to the shared list. A folder pending
        /// deletion is neither inspected nor descended into. A folder with a manifest is still
        /// searched below.
        /// </summary>
        private static void GetVsxInstalledVersionsFromFileImpl( string keyFileName, string parentDirectory,
                                                                int recursiveLevel,
                                                                List<string> pendingDeletionDirectories,
                                                                List<Version> installedVersions )
        {
            foreach ( string extensionDir in Directory.GetDirectories( parentDirectory ) )
            {
                TraceUtility.TraceInformation( "Considering directory '{0}'", extensionDir );

                if ( IsDeletionPending( pendingDeletionDirectories, extensionDir ) )
                {
                    continue;
                }

                if ( ManifestExists( extensionDir ) )
                {
                    // The manifest file exists, so the package is installed. We now must determine the package version. 
                    // We could open the manifest file and read the version node, but we cannot do all parsing in VS2013.

                    string keyFile = Path.Combine( extensionDir, keyFileName );

                    if ( File.Exists( keyFile ) )
                    {
                        TraceUtility.TraceInformation( "Found file '{0}'.", keyFile );
                        try
                        {
                            // All four parts of the file version are used. Any read failure is
                            // traced, and the folder is skipped rather than stopping the scan.
                            FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo( keyFile );
                            Version version = new Version( fileVersion.FileMajorPart, fileVersion.FileMinorPart,
                                                           fileVersion.FileBuildPart, fileVersion.FilePrivatePart );
                            TraceUtility.TraceInformation( "Version = {0}", version );
                            installedVersions.Add( version );
                        }
                        catch ( Exception ex )
                        {
                            TraceUtility.TraceInformation( "Cannot read version of file '{0}': {1}", keyFile,
                                                           ex.Message );
                        }
                    }
                    else
                    {
                        TraceUtility.TraceInformation( "File not found: '{0}'.", keyFile );
                    }
                }

                // With the default level 3: Extensions\A is seen at level 3, A\B at level 2, and
                // A\B\C at level 1, which is inspected but not entered.
                if ( recursiveLevel > 1 )
                {
                    GetVsxInstalledVersionsFromFileImpl(
                        keyFileName, extensionDir, recursiveLevel - 1, pendingDeletionDirectories, installedVersions );
                }
            }
        }

        /// <summary>
        /// Needs an exact match after normalization. A child of a pending folder is not matched
        /// itself; it is only avoided because the recursion never enters the pending folder.
        /// </summary>
        private static bool IsDeletionPending( List<string> pendingDeletionDirectories, string directory )
        {
            if ( pendingDeletionDirectories.Contains( directory.TrimEnd( '\\' ).ToLowerInvariant() ) )
            {
                TraceUtility.TraceInformation( "Skipping this directory because of pending deletion." );
                return true;
            }
            return false;
        }

        /// <summary>
        /// A folder counts as an installed extension only if it holds extension.vsixmanifest.
        /// </summary>
        private static bool ManifestExists( string directory )
        {
            string manifestFile = Path.Combine( directory, "extension.vsixmanifest" );

            if ( !File.Exists( manifestFile ) )
            {
                TraceUtility.TraceInformation( "Skipping this directory because file '{0}' was not found.", manifestFile );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks up the installed update version for a Visual Studio SKU and returns null when it
        /// is not recorded or cannot be parsed.
        /// </summary>
        public Version GetVsUpdateVersion( Version skuVersion )
        {
            string skuVersionString = skuVersion.ToString();

            Version results;

            if ( visualStudioUpdateCache.TryGetValue( skuVersionString, out results ) )
            {
                return results;
            }

            // Only major.minor selects the registry key, so for SKU 12.0.31101 the path ends in
            // 12.0\devenv. The cache, however, is keyed by the full string, so SKUs sharing
            // major.minor are cached separately.
            string registryKey
                = ( IntPtr.Size == 4
                        ? @"SOFTWARE\Microsoft\DevDiv\vs\Servicing\"
                        : @"SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\" )
                  + skuVersion.ToString( 2 ) + @"\devenv";

            RegistryKey devenvRegistryKey = Registry.LocalMachine.OpenSubKey( registryKey );

            if ( devenvRegistryKey == null )
            {
                TraceUtility.TraceInformation( @"Registry key 'HKLM\{0}' does not exist.", registryKey );
                return null;
            }

            // The "as string" cast yields null for a value stored as a non-string type, which is
            // handled the same as a missing value.
            string updateVersionString = devenvRegistryKey.GetValue( "UpdateVersion" ) as string;

            if ( updateVersionString == null )
            {
                TraceUtility.TraceInformation( @"Value 'UpdateVersion' was not found in the registry key {0}.",
                                               devenvRegistryKey );
                return null;
            }

            // TryParse returns false on malformed text, and that outcome is not cached.
            if ( !Version.TryParse( updateVersionString, out results ) )
            {
                TraceUtility.TraceInformation( @"Invalid version format in 'UpdateVersion': {0}", updateVersionString );
                return null;
            }

            visualStudioUpdateCache.Add( skuVersionString, results );

            return results;
        }
    }
}
