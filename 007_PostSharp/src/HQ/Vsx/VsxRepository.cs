/*
 * Detects Visual Studio installations and the versions of a given extension installed in them by
 * reading the registry and the extension folders on disk. Installed extension versions come from
 * two sources merged by GetVsxInstalledVersions: per-user ExtensionManager registry entries and
 * the file version of the package key file found under the IDE Extensions directory, both skipping
 * folders listed under PendingDeletions. Installed versions, installed checks and Visual Studio
 * update versions are kept in static dictionaries shared by all instances for the life of the
 * process, so later registry or disk changes are not seen. Machine-wide registry paths switch to
 * Wow6432Node when the process is 64-bit.
 */
namespace PostSharp.HQ.Vsx
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// Instances hold no state of their own; the instance methods read and fill the static caches,
    /// while the IDE lookup helpers are static and usable without an instance.
    /// </summary>
    internal class VsxRepository : IVsxRepository
    {
        #region Static

        /// <summary>
        /// Format string whose {0} is the Visual Studio version, so "14.0" yields
        /// Software\Microsoft\VisualStudio\14.0\ExtensionManager\EnabledExtensions, opened under
        /// HKCU.
        /// </summary>
        private const string enabledExtensionsRegistryKey = "Software\\Microsoft\\VisualStudio\\{0}\\ExtensionManager\\EnabledExtensions";

        /// <summary>
        /// Local cache for detected versions of installed vsx packages.
        /// </summary>
        private static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();

        /// <summary>
        /// Local cache for detected versions of installed vsx packages.
        /// </summary>
        private static readonly Dictionary<string, Version[]> installedVsxVersionCache = new Dictionary<string, Version[]>();

        /// <summary>
        /// Local cache for detected version of Visual Studio SKU updates.
        /// </summary>
        private static readonly Dictionary<string, Version> visualStudioUpdateCache = new Dictionary<string, Version>();

        /// <summary>
        /// T4~Visual Studio 2010 accepted editions
        /// </summary>
        private static readonly ISet<string> vs10Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
                                                                 {
                                                                     "VSTSCore", "VSTDCore", "PROCore"
                                                                 };

        /// <summary>
        /// T4~Visual Studio 2012 accepted editions
        /// </summary>
        private static readonly ISet<string> vs11Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
                                                                 {
                                                                     "ultimate", "premium", "professional"
                                                                 };

        /// <summary>
        /// T4~Visual Studio 2015 accepted editions
        /// </summary>
        private static readonly ISet<string> vs14Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase )
                                                                 {
                                                                     "pro", "enterprise", "community"
                                                                 };

        #endregion

        /// <summary>
        /// Passes only when every step succeeds in turn: the IDE registry key exists, its
        /// InstallDir holds devenv.exe, the version has a known edition list, and at least one
        /// listed edition has Install set to 1 in the servicing registry; any missing step returns
        /// false.
        /// </summary>
        public bool IsVisualStudioInstalled( string version )
        {
            try
            {
                // Null means the IDE key for this version is absent, already traced by
                // GetIdeRegistryKey.
                var ideKey = GetIdeRegistryKey( version );
                if ( ideKey == null )
                {
                    return false;
                }

                // The key is disposed before the edition checks, which address the registry by
                // full path and do not need it open.
                using ( ideKey )
                {
                    string ideDir = ideKey.GetValue( "InstallDir" ) as string;
                    if ( String.IsNullOrEmpty( ideDir ) )
                    {
                        Trace.TraceInformation( "Value 'InstallDir' was not found in the registry key '{0}'.", ideKey );
                        return false;
                    }

                    // InstallDir can still be set after the executable is gone, so the file itself
                    // is checked.
                    if ( !File.Exists( Path.Combine( ideDir, "devenv.exe" ) ) )
                    {
                        Trace.TraceInformation( "File 'devenv.exe' was not found in the directory '{0}'.", ideDir );
                        return false;
                    }
                }

                // List of accepted SKUs for this version
                var knownEditions = GetVisualStudioEditions( version );

                // A version without an edition list, such as "15.0", is reported as not installed
                // even when devenv.exe exists.
                if (knownEditions == null)
                {
                    return false;
                }

                // SKU types detection
                var installationsPath = ( IntPtr.Size == 4 ? @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\" : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\" ) + version + @"\";

                // Returns at the first edition whose flag is set; the set's enumeration order only
                // affects which edition is traced.
                foreach ( var vsType in knownEditions )
                {
                    // Registry.LocalMachine formats as "HKEY_LOCAL_MACHINE" and installationsPath
                    // starts with a backslash, giving e.g.
                    // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\DevDiv\vs\Servicing\14.0\pro. A
                    // missing value yields the default 0 and a missing key yields null, and
                    // neither equals 1.
                    var installationFlag = (int?)Registry.GetValue( Registry.LocalMachine + installationsPath + vsType, "Install", 0 ) == 1;
                    if ( installationFlag )
                    {
                        Trace.TraceInformation( "Detected installation of Visual Studio {0} {1}.", version, vsType );
                        return true;
                    }
                }

                return false;
            }
            catch ( System.Security.SecurityException ex )
            {
                // Only security exceptions from registry access are caught; they are traced and
                // reported as not installed.
                Trace.TraceInformation( ex.Message );
                return false;
            }
        }

        /// <summary>
        /// Maps an exact version string to its accepted edition set, with "11.0" and "12.0" sharing
        /// one set; "14" or "14.0.0" do not match and return null after a trace.
        /// </summary>
        private static ISet<string> GetVisualStudioEditions( string version )
        {
            switch (version)
            {
                case "10.0":
                    return vs10Editions;

                case "11.0":
                case "12.0":
                    return vs11Editions;

                case "14.0":
                    return vs14Editions;
            }

            Trace.TraceInformation( "Unrecognized Visual Studio version: '{0}'.", version );
            return null;
        }

        /// <summary>
        /// Opens HKLM\SOFTWARE\Microsoft\VisualStudio\&lt;version&gt; read-only, under Wow6432Node
        /// in a 64-bit process; the caller owns the returned key and must dispose it.
        /// </summary>
        public static RegistryKey GetIdeRegistryKey( string version )
        {
            var keyName = ( IntPtr.Size == 4 ? @"SOFTWARE\Microsoft\VisualStudio\" : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\" ) +
                          version;
            var ideKey = Registry.LocalMachine.OpenSubKey( keyName );

            if ( ideKey == null )
            {
                Trace.TraceInformation( "Registry key 'HKLM\\{0}' does not exist.", keyName );
                return null;
            }

            return ideKey;
        }

        /// <summary>
        /// Reads EnvironmentDirectory from the Setup\VS subkey by the key's full name through
        /// Registry.GetValue; yields null when the subkey or value is missing or the value is not a
        /// string.
        /// </summary>
        public static string GetIdeDirectory( RegistryKey applicationRegistryRoot )
        {
            return Registry.GetValue( applicationRegistryRoot + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
        }

        public static string GetIdeDirectory( string version )
        {
            // Null both when the IDE key is absent and when Setup\VS has no EnvironmentDirectory,
            // which lets FindVsixInstaller move on to the next version.
            var ideKey = GetIdeRegistryKey( version );
            if ( ideKey == null )
            {
                return null;
            }

            using ( ideKey )
            {
                // The path is built from the key's full name, e.g.
                // HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\14.0\Setup\VS, which
                // Registry.GetValue opens again on its own.
                return Registry.GetValue( ideKey + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
            }
        }

        /// <summary>
        /// Uses the first version, in descending order, that has an IDE directory and looks for
        /// VsixInstaller.exe only there; if that directory lacks the file, older versions are not
        /// tried and null is returned.
        /// </summary>
        public static string FindVsixInstaller()
        {
            string ideDirectory = null;
            // Descending string order, so for example "14.0" is tried before "12.0" and "11.0".
            foreach ( var version in VsxPackageChecker.VsVersions.OrderByDescending(s => s) )
            {
                ideDirectory = GetIdeDirectory( version );
                if ( ideDirectory != null )
                {
                    break;
                }
            }

            if ( ideDirectory == null )
            {
                return null;
            }

            var vsixInstaller = Path.Combine( ideDirectory, "VsixInstaller.exe" );
            if ( !File.Exists( vsixInstaller ) )
            {
                Trace.TraceInformation( "File '{0}' does not exist.", vsixInstaller );
                return null;
            }

            return vsixInstaller;
        }

        /// <summary>
        /// Highest version across both sources; for an empty sequence LINQ Max over a reference
        /// type returns null rather than throwing, so null means nothing found.
        /// </summary>
        public Version GetVsxInstalledVersion( string vsVersion, VsxPackage package )
        {
            return GetVsxInstalledVersions( vsVersion, package ).Max();
        }

        private IEnumerable<Version> GetVsxInstalledVersions( string vsVersion, VsxPackage package )
        {
            // Keyed by package id and Visual Studio version, so one package queried for "12.0" and
            // "14.0" is scanned separately.
            var cacheKey = $"{package.Id}-{vsVersion}";

            Version[] cachedVersions;
            if ( !installedVsxVersionCache.TryGetValue( cacheKey, out cachedVersions ) )
            {
                // Pending deletions are necessary for valid version detection in all cases.
                // Visual Studio extension manger registry entry itself is being used even after the extension has been removed.
                var pendingDeletionDirectories = GetPendingDeletionDirectories( vsVersion );

                // ToArray runs both lazy sources immediately, so the registry iterator executes
                // once and later reads of the cache never touch the registry.
                cachedVersions =
                    GetVsxInstalledVersionsFromRegistry(vsVersion, package.Id, enabledExtensionsRegistryKey, pendingDeletionDirectories)
                        .Concat( GetVsxInstalledVersionsFromFile( vsVersion, package.KeyFileName, pendingDeletionDirectories ) )
                        .ToArray();

                // An empty result is cached too, so a version with nothing installed is not
                // rescanned.
                installedVsxVersionCache[cacheKey] = cachedVersions;
            }

            return cachedVersions;
        }

        /// <summary>
        /// Indicates whether the specified version of PostSharp VSX is installed.
        /// </summary>
        /// <param name="vsVersion">Version of the Visual Studio (e.g. "12.0", "14.0").</param>
        /// <param name="package">Specified PostSharp VSX package.</param>
        /// <param name="minimalVersion">Minimal PostSharp VSX version to be installed.</param>
        /// <returns>Returns <c>true</c> if the specified version of PostSharp VSX is installed, otherwise <c>false</c>.</returns>
        public bool IsVsxInstalled( string vsVersion, VsxPackage package, Version minimalVersion )
        {
            // The minimum version is part of the key, so each threshold asked for a package and
            // Visual Studio version gets its own cached answer.
            var cacheKey = $"{vsVersion}-{package.Id}-{minimalVersion}";

            bool isVsxInstalled;
            if ( enabledVsxVersionCache.TryGetValue( cacheKey, out isVsxInstalled ) )
            {
                Trace.TraceInformation( "Value found in cache: {0}={1}", cacheKey, isVsxInstalled );
            }
            else
            {
                var vsxVersions = GetVsxInstalledVersions(vsVersion, package);
                // Any version at or above the minimum counts, e.g. installed 4.3 and 5.0 with
                // minimum 5.0 gives true, with minimum 5.1 false.
                isVsxInstalled = vsxVersions.Any(v => v >= minimalVersion);

                // Both true and false answers are cached; Add follows the failed lookup above, so
                // the key is not yet present.
                enabledVsxVersionCache.Add( cacheKey, isVsxInstalled );
            }

            return isVsxInstalled;
        }

        /// <summary>
        /// Gets the version of all PostSharp VSX extension being installed in the specified Visual Studio version.
        /// </summary>
        /// <param name="vsVersion">Version of the Visual Studio (e.g. "12.0", "14.0").</param>
        /// <param name="id">Predicate for filtering out only items containing this substring.</param>
        /// <param name="key">Key pattern for locating the correct node.</param>
        /// <param name="pendingDeletionDirectories">Directories to be deleted on Visual Studio startup.</param>
        private static IEnumerable<Version> GetVsxInstalledVersionsFromRegistry(
            string vsVersion, string id, string key, List<string> pendingDeletionDirectories )
        {
            // For "14.0" this opens
            // HKCU\Software\Microsoft\VisualStudio\14.0\ExtensionManager\EnabledExtensions
            // read-only; a missing key yields an empty sequence after a trace.
            var keyName = String.Format(key, vsVersion);
            var registryKey = Registry.CurrentUser.OpenSubKey( keyName, false );
            
            if ( registryKey != null )
            {
                using ( registryKey )
                {
                    // Each value name has the form "<id>,<version>" and its data is the
                    // extension's install directory, which the checks below inspect.
                    foreach ( string valueName in registryKey.GetValueNames() )
                    {
                        var directory = registryKey.GetValue( valueName ) as string;

                        Trace.TraceInformation( "Inspecting value name '{0}'='{1}'.", valueName, directory );

                        if ( directory == null )
                        {
                            Trace.TraceInformation( "Registry value is null." );
                            continue;
                        }

                        // Identifiers locate the specific extension in registry.
                        // (e.g. PostSharp 5.0 <-> PostSharp.f7af1288-cc49-49c0-9929-fa08ab6de0f9).
                        if ( !valueName.StartsWith( id + ",", StringComparison.OrdinalIgnoreCase ) )
                        {
                            // The trailing comma in the prefix keeps an id from matching a longer
                            // id that merely starts with it.
                            continue;
                        }

                        // The registry entry can outlive a removed extension, so its directory
                        // must still hold a manifest and must not be queued for deletion before
                        // the version counts.
                        if ( !ManifestExists( directory ) )
                        {
                            continue;
                        }

                        if ( IsDeletionPending( pendingDeletionDirectories, directory ) )
                        {
                            continue;
                        }

                        // Takes the text after the comma, e.g. id "Foo" and value name
                        // "Foo,5.0.26" give "5.0.26".
                        var versionString = valueName.Substring( id.Length + 1 );

                        Version version;
                        try
                        {
                            // The Version constructor throws on text such as "5" or "5.x"; such
                            // entries are traced and skipped so the rest of the key is still read.
                            version = new Version( versionString );
                        }
                        catch ( Exception )
                        {
                            Trace.TraceWarning( $"Cannot parse the version string '{versionString}'." );
                            continue;
                        }

                        // As an iterator, the method opens the key only when enumerated and
                        // disposes it when enumeration ends or the enumerator is disposed.
                        yield return version;
                    }
                 }
            }
            else
            {
                Trace.TraceInformation("Registry key HKCU\\{0} does not exist.", keyName);
            }
        }

        /// <summary>
        /// Gets the extension directories that are pending deletion in the specified Visual Studio version.
        /// </summary>
        private static List<string> GetPendingDeletionDirectories( string vsVersion )
        {
            // An absent PendingDeletions key gives an empty list, never null, so callers can test
            // membership directly.
            var pendingDeletionDirectories = new List<string>();

            var keyName = $"Software\\Microsoft\\VisualStudio\\{vsVersion}\\ExtensionManager\\PendingDeletions";
            var pendingDeletionsKey = Registry.CurrentUser.OpenSubKey( keyName, false );
            if ( pendingDeletionsKey != null )
            {
                try
                {
                    foreach ( var valueName in pendingDeletionsKey.GetValueNames() )
                    {
                        var path = pendingDeletionsKey.GetValue( valueName ) as string;

                        Trace.TraceInformation( "Pending deletion: {0}={1}", valueName, path );

                        if ( path != null )
                        {
                            // Stored without trailing backslashes and lowercased so
                            // IsDeletionPending matches regardless of case or a final separator,
                            // e.g. "C:\Ext\Foo\" becomes "c:\ext\foo".
                            pendingDeletionDirectories.Add( path.TrimEnd( '\\' ).ToLowerInvariant() );
                        }
                    }
                }
                finally
                {
                    // Closed in finally so the handle is released even if reading a value throws.
                    pendingDeletionsKey.Close();
                }
            }

            return pendingDeletionDirectories;
        }

        /// <summary>
        /// Gets the installed VSX versions from the version of the key file in extension directories containing a VSIX manifest.
        /// </summary>
        private static IEnumerable<Version> GetVsxInstalledVersionsFromFile( string vsVersion,
                                                                             string keyFileName,
                                                                             List<string> pendingDeletionDirectories,
                                                                             int recursiveLevel = 3)
        {
            // Filled by the recursive helper; the capacity of 8 is only an initial size.
            var installedVersions = new List<Version>(8);

            // A missing IDE directory or Extensions folder yields an empty sequence rather than
            // null, which the Concat in GetVsxInstalledVersions relies on.
            var ideDirectory = GetIdeDirectory( vsVersion );
            if ( ideDirectory == null )
            {
                return Enumerable.Empty<Version>();
            }

            var extensionsDirectory = Path.Combine( ideDirectory, "Extensions" );
            if ( !Directory.Exists( extensionsDirectory ) )
            {
                return Enumerable.Empty<Version>();
            }

            // With the default level 3 the directories one, two and three levels below Extensions
            // are checked, e.g. Extensions\a, Extensions\a\b and Extensions\a\b\c, but not deeper.
            GetVsxInstalledVersionsFromFileImpl( keyFileName, extensionsDirectory, recursiveLevel,
                                                 pendingDeletionDirectories, installedVersions );

            return installedVersions;
        }

        /// <summary>
        /// Appends to the shared installedVersions list instead of returning values, so every
        /// recursion level fills the same list; exceptions from listing a directory propagate to
        /// the caller.
        /// </summary>
        private static void GetVsxInstalledVersionsFromFileImpl( string keyFileName,
                                                                 string parentDirectory, int recursiveLevel,
                                                                 List<string> pendingDeletionDirectories,
                                                                 List<Version> installedVersions)
        {
            foreach ( var directoryPath in Directory.GetDirectories( parentDirectory ) )
            {
                Trace.TraceInformation( "Considering directory '{0}'", directoryPath );
                // A directory pending deletion is skipped with its whole subtree, since continue
                // also bypasses the recursion below.
                if ( IsDeletionPending( pendingDeletionDirectories, directoryPath ) )
                {
                    continue;
                }

                // Only directories with a manifest are searched for the key file, but recursion
                // into children happens whether or not a manifest was found.
                if ( ManifestExists( directoryPath ) )
                {
                    var dllPath = Path.Combine( directoryPath, keyFileName );
                    if ( File.Exists( dllPath ) )
                    {
                        Trace.TraceInformation( "Found file '{0}'.", dllPath );
                        try
                        {
                            var versionInfo = FileVersionInfo.GetVersionInfo( dllPath );
                            // Built from the numeric file version fields, not the product version
                            // string, e.g. parts 5, 0, 26 and 0 give 5.0.26.0.
                            var version = new Version( versionInfo.FileMajorPart, versionInfo.FileMinorPart,
                                                       versionInfo.FileBuildPart, versionInfo.FilePrivatePart );
                            Trace.TraceInformation( "Version = {0}", version );

                            installedVersions.Add( version );
                        }
                        catch ( Exception e )
                        {
                            // A file whose version cannot be read is traced and skipped so the
                            // remaining directories are still scanned.
                            Trace.TraceInformation( "Cannot read version of file '{0}': {1}", dllPath, e.Message );
                        }
                    }
                    else
                    {
                        Trace.TraceInformation( "File not found: '{0}'.", dllPath );
                    }
                }

                // Recursion stops when the level reaches 1, so the caller's recursiveLevel is the
                // number of directory levels checked.
                if ( recursiveLevel > 1 )
                {
                    GetVsxInstalledVersionsFromFileImpl( keyFileName, directoryPath, recursiveLevel - 1, pendingDeletionDirectories, installedVersions );

                }
            }
        }

        /// <summary>
        /// Normalizes the path as GetPendingDeletionDirectories does, then needs an exact match; a
        /// subdirectory of a pending folder does not match by itself.
        /// </summary>
        private static bool IsDeletionPending( List<string> pendingDeletionDirectories, string directory )
        {
            if ( pendingDeletionDirectories.Contains( directory.TrimEnd( '\\' ).ToLowerInvariant() ) )
            {
                Trace.TraceInformation( "Skipping this directory because of pending deletion." );
                return true;
            }
            return false;
        }

        /// <summary>
        /// A directory counts as an extension root only when extension.vsixmanifest sits directly
        /// in it.
        /// </summary>
        private static bool ManifestExists( string directory )
        {
            var manifestFile = Path.Combine( directory, "extension.vsixmanifest" );
            if ( !File.Exists( manifestFile ) )
            {
                Trace.TraceInformation( "Skipping this directory because file '{0}' was not found.", manifestFile );
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the UpdateVersion string of the devenv servicing entry for a Visual Studio version
        /// and caches it under skuVersion.ToString().
        /// </summary>
        public Version GetVsUpdateVersion( Version skuVersion )
        {
            // SKU installation registry
            var cacheKey = skuVersion.ToString();

            Version updateVersion;
            // Only successful reads are cached; a missing key or bad value returns null and is
            // looked up again on the next call.
            if ( visualStudioUpdateCache.TryGetValue( cacheKey, out updateVersion ) )
            {
                return updateVersion;
            }

            // e.g. HKLM or WoW6432Node + \SOFTWARE\Microsoft\DevDiv\vs\Servicing\14.0\devenv
            var minVsUpdatePath = ( IntPtr.Size == 4 ? @"SOFTWARE\Microsoft\DevDiv\vs\Servicing\" : @"SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\" ) + skuVersion.ToString(2) + @"\devenv";
            // ToString(2) keeps major and minor, so 14.0.25420.1 reads ...\Servicing\14.0\devenv,
            // while the cache key keeps all components.
            var devenvKey = Registry.LocalMachine.OpenSubKey( minVsUpdatePath );
            if ( devenvKey == null )
            {
                Trace.TraceInformation( "Registry key 'HKLM\\{0}' does not exist.", minVsUpdatePath );
                return null;
            }
            // A missing value or one stored as a non-string type both give null and end the
            // lookup.
            var updateVersionString = devenvKey.GetValue( "UpdateVersion" ) as string;
            if ( updateVersionString == null )
            {
                Trace.TraceInformation( "Value 'UpdateVersion' was not found in the registry key {0}.", devenvKey );
                return null;
            }
            // TryParse rejects text with fewer than two numeric parts, returning null instead of
            // throwing.
            if ( !Version.TryParse( updateVersionString, out updateVersion ) )
            {
                Trace.TraceInformation( "Invalid version format in 'UpdateVersion': {0}", updateVersionString );
                return null;
            }

            // Add follows the failed lookup at the start of the method, so the key is not yet
            // present.
            visualStudioUpdateCache.Add( cacheKey, updateVersion );

            return updateVersion;
        }
    }
}
