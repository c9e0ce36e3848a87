/*
 * Answers installation questions about Visual Studio and its extensions by reading the Windows
 * registry and the IDE's Extensions directory. Visual Studio presence is confirmed through the IDE
 * key, the devenv.exe file and the servicing keys of known editions. Installed versions of an
 * extension are gathered from two sources and merged: enabled-extension values under the current
 * user hive, and the file version of the package's key assembly found in extension directories.
 * Both sources skip directories queued for deletion or lacking a manifest. Results are memoized in
 * static dictionaries that live for the process and are never cleared, so later registry or disk
 * changes are not seen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace PostSharp.HQ.Vsx
{
    internal class VsxRepository : IVsxRepository
    {
        /// <summary>
        /// Format string whose {0} placeholder receives a Visual Studio version such as "14.0"; it
        /// is resolved under the current user hive.
        /// </summary>
        private const string enabledExtensionsRegistryKey = @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions";

        /// <summary>
        /// Keyed by "vsVersion-id-minimalVersion", keyed by "id-vsVersion", and keyed by the full
        /// SKU version string respectively; being static, they are shared by every repository
        /// instance.
        /// </summary>
        private static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();
        private static readonly Dictionary<string, Version[]> installedVsxVersionCache = new Dictionary<string, Version[]>();
        private static readonly Dictionary<string, Version> visualStudioUpdateCache = new Dictionary<string, Version>();
        /// <summary>
        /// Edition subkey names probed under the servicing key, compared without regard to case;
        /// which set applies is chosen from the version string by GetVisualStudioEditions.
        /// </summary>
        private static readonly ISet<string> vs10Editions = new HashSet<string>( new[] {"VSTSCore", "VSTDCore", "PROCore"}, StringComparer.OrdinalIgnoreCase );
        private static readonly ISet<string> vs11Editions = new HashSet<string>( new[] {"ultimate", "premium", "professional"}, StringComparer.OrdinalIgnoreCase );
        private static readonly ISet<string> vs14Editions = new HashSet<string>( new[] {"pro", "enterprise", "community"}, StringComparer.OrdinalIgnoreCase );

        
        /// <summary>
        /// Returns true only when three checks pass in order: the IDE registry key exists, its
        /// InstallDir contains devenv.exe, and one recognized edition reports Install == 1. Only a
        /// SecurityException is turned into false; other exceptions propagate.
        /// </summary>
        public bool IsVisualStudioInstalled(string version)
        {
            try
            {
                RegistryKey ideRegistryKey = GetIdeRegistryKey( version );
                if ( ideRegistryKey == null )
                {
                    return false;
                }

                // The key is disposed here, before the edition probing below, which reads the
                // registry through static calls that need no open key.
                using ( ideRegistryKey )
                {
                    string installDirectory = ideRegistryKey.GetValue( "InstallDir" ) as string;
                    if ( String.IsNullOrEmpty( installDirectory ) )
                    {
                        Trace.TraceInformation( "Value 'InstallDir' was not found in the registry key '{0}'.", ideRegistryKey );
                        return false;
                    }
                    // A registry entry alone is not trusted; the executable must actually be on
                    // disk.
                    if ( !File.Exists(Path.Combine(installDirectory, "devenv.exe")) )
                    {
                        Trace.TraceInformation( "File 'devenv.exe' was not found in the directory '{0}'.", installDirectory );
                        return false;
                    }
                }

                // Now lets try to detect if the version is installed for any of the editions.
                ISet<string> visualStudioEditions = GetVisualStudioEditions( version );
                // A version outside "10.0", "11.0", "12.0" and "14.0" gets no edition set, so it
                // is reported as not installed even when the IDE key and devenv.exe exist.
                if ( visualStudioEditions == null )
                {
                    return false;
                }

                // A 32-bit process is redirected to the 32-bit registry view automatically, while
                // a 64-bit process must name Wow6432Node explicitly to read the same 32-bit
                // entries. The leading backslash is there because the hive name is prefixed in
                // front of this path.
                var visualStudioEditionRegistryKey =
                    ( IntPtr.Size == 4
                          ? @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\"
                          : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\" ) + version + @"\";
                foreach ( var visualStudioEdition in visualStudioEditions )
                {
                    // The hive's name plus this path forms a full key name for Registry.GetValue.
                    // A missing key yields null, and a missing value yields the default 0, so both
                    // compare unequal to 1.
                    int? installValue = (int?) Registry.GetValue( Registry.LocalMachine + visualStudioEditionRegistryKey + visualStudioEdition, "Install", 0 );
                    if ( installValue == 1 )
                    {
                        Trace.TraceInformation( "Detected installation of Visual Studio {0} {1}.", version, visualStudioEdition );
                        return true;
                    }
                }

                return false;
            }
            catch ( System.Security.SecurityException securityException )
            {
                // Lack of permission to read the registry is treated as not installed.
                Trace.TraceInformation( securityException.Message );
                return false;
            }
        }

        /// <summary>
        /// Maps a version string to the edition subkey names to probe; "11.0" and "12.0" share one
        /// set.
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
                    Trace.TraceInformation( "Unrecognized Visual Studio version: '{0}'.", version );
                    return null;
            }
        }

        public static RegistryKey GetIdeRegistryKey(string version)
        {
            // Same 32-bit/64-bit view choice as in IsVisualStudioInstalled; the version is
            // appended directly, e.g. "SOFTWARE\Wow6432Node\Microsoft\VisualStudio\14.0" in a
            // 64-bit process. The caller owns and must dispose the returned key, which is null
            // when absent.
            string path = ( IntPtr.Size == 4
                                ? @"SOFTWARE\Microsoft\VisualStudio\"
                                : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\" ) + version;

            RegistryKey ideRegistryKey = Registry.LocalMachine.OpenSubKey( path );
            if ( ideRegistryKey == null )
            {
                Trace.TraceInformation( "Registry key 'HKLM\\{0}' does not exist.", path );
            }

            return ideRegistryKey;
        }

        /// <summary>
        /// Gets the full path of the VS common tools directory for the given key.
        /// </summary>
        public static string GetIdeDirectory(RegistryKey applicationRegistryRoot)
        {
            // The key's ToString gives its full name including the hive, which lets the static
            // Registry.GetValue reopen the Setup\VS subkey by name. The result is null when the
            // subkey or the value is absent.
            return Registry.GetValue( applicationRegistryRoot.ToString() + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
        }

        /// <summary>
        /// Gets the full path of the VS common tools directory for the given version.
        /// </summary>
        public static string GetIdeDirectory(string version)
        {
            RegistryKey key = GetIdeRegistryKey( version );
            if ( key == null )
            {
                return null;
            }

            using ( key )
            {
                // The key is only used to build the name, so disposing it on leaving the using
                // block does not affect this lookup.
                return Registry.GetValue( key + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
            }
        }

        
        /// <summary>
        /// Returns a full path of the VSIX installer.
        /// </summary>
        public static string FindVsixInstaller()
        {
            string directory = null;
            // Versions are tried newest first ("15.0", "14.0", "12.0", "11.0"), and the first with
            // an IDE directory is used. If that directory lacks VsixInstaller.exe, older versions
            // are not tried and null is returned.
            foreach ( string vsVersion in VsxUtilities.VsVersions.OrderByDescending( s => s ) )
            {
                directory = GetIdeDirectory( vsVersion );
                if ( directory != null )
                {
                    break;
                }
            }

            if ( directory == null )
            {
                return null;
            }
            string path = Path.Combine( directory, "VsixInstaller.exe" );
            if ( !File.Exists( path ) )
            {
                Trace.TraceInformation( "File '{0}' does not exist.", path );
                return null;
            }

            return path;
        }

        /// <summary>
        /// Returns the most recent version of the specified package installed for the given Visual Studio version,
        /// or <c>null</c> if the package is not installed.
        /// </summary>
        public Version GetVsxInstalledVersion(string vsVersion, VsxPackage package)
        {
            // Max over a sequence of Version objects returns null when nothing was found, which is
            // how "not installed" is reported.
            return GetVsxInstalledVersions( vsVersion, package ).Max();
        }

        private IEnumerable<Version> GetVsxInstalledVersions(string vsVersion, VsxPackage package)
        {
            string key = String.Format(CultureInfo.InvariantCulture, "{0}-{1}", package.Id, vsVersion);
            Version[] versions;
            // A cache hit returns the stored array even when it is empty, so a package found
            // missing stays missing for the life of the process.
            if ( !installedVsxVersionCache.TryGetValue( key, out versions ) )
            {
                List<string> pendingDeletionDirectories = GetPendingDeletionDirectories( vsVersion );
                // Pending deletions are read once and shared by both sources. ToArray forces the
                // lazy registry enumeration now, so the cached value is a finished array.
                // Duplicates from the two sources are kept; callers only use Max or Any.
                versions = GetVsxInstalledVersionsFromRegistry( vsVersion, package.Id, enabledExtensionsRegistryKey, pendingDeletionDirectories )
                    .Concat( GetVsxInstalledVersionsFromFile( vsVersion, package.KeyFileName, pendingDeletionDirectories ) )
                    .ToArray();
                installedVsxVersionCache[key] = versions;
            }

            return versions;
        }

        /// <summary>
        /// Determines whether the specified VSX package of the specified or greater version
        /// is installed in the given Visual Studio version.
        /// </summary>
        public bool IsVsxInstalled(string vsVersion, VsxPackage package, Version minimalVersion)
        {
            // Example key: "14.0-{package id}-3.1". Each distinct minimal version gets its own
            // entry, while the underlying version list is cached separately per package and VS
            // version.
            string key = String.Format(CultureInfo.InvariantCulture, "{0}-{1}-{2}", vsVersion, package.Id, minimalVersion);
            bool isInstalled;
            if ( enabledVsxVersionCache.TryGetValue( key, out isInstalled ) )
            {
                Trace.TraceInformation( "Value found in cache: {0}={1}", key, isInstalled );
            }
            else
            {
                IEnumerable<Version> versions = this.GetVsxInstalledVersions( vsVersion, package );
                // Any installed version at or above the minimum counts; e.g. installed {3.0, 4.1}
                // against 3.1 gives true.
                isInstalled = versions.Any( v => v >= minimalVersion );
                // Add, unlike the indexer, throws if the key is already present; it is only
                // reached after TryGetValue missed.
                enabledVsxVersionCache.Add( key, isInstalled );
            }

            return isInstalled;
        }

        private static IEnumerable<Version> GetVsxInstalledVersionsFromRegistry(string vsVersion, string id, string key, List<string> pendingDeletionDirectories)
        {
            // The format placeholder is filled with the VS version, turning the template into a
            // concrete HKCU subkey path.
            key = String.Format(CultureInfo.InvariantCulture, key, vsVersion);
            using ( RegistryKey enabledExtensions = Registry.CurrentUser.OpenSubKey( key, false ) )
            {
                if ( enabledExtensions != null )
                {
                    foreach ( string name in enabledExtensions.GetValueNames() )
                    {
                        string value = enabledExtensions.GetValue( name ) as string;
                        Trace.TraceInformation( "Inspecting value name '{0}'='{1}'.", name, value );
                        if ( value == null )
                        {
                            Trace.TraceInformation( "Registry value is null." );
                            continue;
                        }

                        // Value names have the form "id,version" and the value data is the
                        // extension's install directory. An entry counts only when the id prefix
                        // matches without regard to case, the directory still holds a manifest,
                        // and it is not queued for deletion.
                        if ( name.StartsWith( id + "," ,StringComparison.OrdinalIgnoreCase )
                             && ManifestExists( value )
                             && !IsDeletionPending( pendingDeletionDirectories, value ) )
                        {
                            // Drops the id and the comma; e.g. "{id},3.1.5" yields "3.1.5".
                            string versionString = name.Substring( id.Length + 1 );
                            Version version;
                            // A malformed version string is logged and skipped rather than
                            // aborting the enumeration.
                            try
                            {
                                version = new Version( versionString );
                            }
                            catch ( Exception )
                            {
                                Trace.TraceWarning( string.Format(CultureInfo.InvariantCulture, "Cannot parse the version string '{0}'.", versionString) );
                                continue;
                            }

                            yield return version;
                        }
                    }
                }
                else
                {
                    Trace.TraceInformation( "Registry key HKCU\\{0} does not exist.", key );
                }
            }
        }

        private static List<string> GetPendingDeletionDirectories(string vsVersion)
        {
            var list = new List<string>();
            // Each value under this key holds a directory path that is scheduled for removal.
            string key = String.Format(CultureInfo.InvariantCulture, @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\PendingDeletions", vsVersion);
            using ( RegistryKey pendingDeletions = Registry.CurrentUser.OpenSubKey( key, false ) )
            {
                if ( pendingDeletions != null )
                {
                    try
                    {
                        foreach ( string name in pendingDeletions.GetValueNames() )
                        {
                            string value = pendingDeletions.GetValue( name ) as string;
                            Trace.TraceInformation( "Pending deletion: {0}={1}", name, value );
                            if ( value != null )
                            {
                                // Paths are normalized by trimming trailing backslashes and
                                // lowercasing, e.g. "C:\Ext\Foo\" becomes "c:\ext\foo";
                                // IsDeletionPending applies the same normalization so matches
                                // ignore case and trailing separators.
                                list.Add( value.TrimEnd( '\\' ).ToLowerInvariant() );
                            }
                        }
                    }
                    finally
                    {
                        pendingDeletions.Close();
                    }
                }
            }
            return list;
        }

        private static IEnumerable<Version> GetVsxInstalledVersionsFromFile(string vsVersion, string keyFileName, List<string> pendingDeletionDirectories, int recursiveLevel = 3)
        {
            // Returns an empty sequence when the IDE directory or its Extensions folder is
            // missing. Otherwise the recursive helper fills this list in place.
            var versions = new List<Version>( 8 );
            string directory = GetIdeDirectory( vsVersion );
            if ( directory == null ) return Enumerable.Empty<Version>();

            string extensionsDirectory = Path.Combine(directory, "Extensions");
            if ( !Directory.Exists( extensionsDirectory ) ) return Enumerable.Empty<Version>();

            // With the default depth of 3, the scan covers children, grandchildren and
            // great-grandchildren of Extensions.
            GetVsxInstalledVersionsFromFileImpl( keyFileName, extensionsDirectory, recursiveLevel, pendingDeletionDirectories, versions );

            return versions;
        }

        private static void GetVsxInstalledVersionsFromFileImpl(string keyFileName, string parentDirectory, int recursiveLevel, List<string> pendingDeletionDirectories,
                                                                List<Version> installedVersions)
        {
            // Each level decrements recursiveLevel; at 1 the directory's children are inspected
            // but not descended into.
            foreach ( string vsixDirectory in Directory.GetDirectories( parentDirectory ) )
            {
                Trace.TraceInformation( "Considering directory '{0}'", vsixDirectory );
                // A directory queued for deletion is skipped together with its whole subtree.
                if ( IsDeletionPending( pendingDeletionDirectories, vsixDirectory ) ) continue;
                // Only a directory with a manifest is checked for the key file. Its subdirectories
                // are searched anyway, so nested extension folders are still found.
                if ( ManifestExists( vsixDirectory ) )
                {
                    string fileName = Path.Combine(vsixDirectory, keyFileName);
                    if ( File.Exists( fileName ) )
                    {
                        Trace.TraceInformation( "Found file '{0}'.", fileName );
                        try
                        {
                            FileVersionInfo version = FileVersionInfo.GetVersionInfo(fileName);
                            var packageVersion = new Version(version.FileMajorPart, version.FileMinorPart, version.FileBuildPart, version.FilePrivatePart);
                            Trace.TraceInformation( "Version = {0}", packageVersion );
                            installedVersions.Add(packageVersion);
                        }
                        catch ( Exception exception )
                        {
                            Trace.TraceInformation( "Cannot read version of file '{0}': {1}", fileName, exception.Message );
                            // An unreadable version also skips recursion into this directory,
                            // because continue bypasses the descent below.
                            continue;
                        }
                    }
                    else
                    {
                        Trace.TraceInformation( "File not found: '{0}'.", fileName );
                    }
                }

                if ( recursiveLevel > 1 )
                {
                    GetVsxInstalledVersionsFromFileImpl( keyFileName, vsixDirectory, recursiveLevel - 1, pendingDeletionDirectories, installedVersions );
                }
            }
        }

        private static bool IsDeletionPending(List<string> pendingDeletionDirectories, string directory)
        {
            // Comparison uses the same trim-and-lowercase form stored by
            // GetPendingDeletionDirectories.
            if ( pendingDeletionDirectories.Contains( directory.TrimEnd( '\\' ).ToLowerInvariant() ) )
            {
                Trace.TraceInformation( "Skipping this directory because of pending deletion." );
                return true;
            }
            return false;
        }

        private static bool ManifestExists(string directory)
        {
            // A directory is treated as a real extension folder only if it contains
            // extension.vsixmanifest.
            string manifestFile = Path.Combine(directory, "extension.vsixmanifest");
            if ( !File.Exists( manifestFile ) )
            {
                Trace.TraceInformation( "Skipping this directory because file '{0}' was not found.", manifestFile );
                return false;
            }

            return true;
        }

        /// <summary>
        /// Gets the version of Visual Studio update.
        /// </summary>
        public Version GetVsUpdateVersion(Version skuVersion)
        {
            // The cache key uses the full SKU version, while the registry path below uses only
            // major.minor; e.g. a SKU of 14.0 reads "...\Servicing\14.0\devenv".
            string key = skuVersion.ToString();
            Version version;
            if ( visualStudioUpdateCache.TryGetValue( key, out version ) )
            {
                return version;
            }

            // Same 32-bit/64-bit registry view choice as the other lookups.
            string path = (IntPtr.Size == 4
                ? @"SOFTWARE\Microsoft\DevDiv\vs\Servicing\"
                : @"SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\")
                + skuVersion.ToString( 2 ) + @"\devenv";
            RegistryKey ideRegistryKey = Registry.LocalMachine.OpenSubKey( path );
            if ( ideRegistryKey == null )
            {
                Trace.TraceInformation( "Registry key 'HKLM\\{0}' does not exist.", path );
                return null;
            }

            string updateVersionValue = ideRegistryKey.GetValue( "UpdateVersion" ) as string;
            if ( updateVersionValue == null )
            {
                Trace.TraceInformation( "Value 'UpdateVersion' was not found in the registry key {0}.", ideRegistryKey );
                return null;
            }

            // Version.TryParse rejects text such as an empty string without throwing; the failure
            // is logged and null returned.
            if ( !Version.TryParse( updateVersionValue, out version ) )
            {
                Trace.TraceInformation( "Invalid version format in 'UpdateVersion': {0}", updateVersionValue );
                return null;
            }

            // Only successful lookups are cached; a null result is recomputed on every call.
            visualStudioUpdateCache.Add( key, version );

            return version;
        }
    }
}
