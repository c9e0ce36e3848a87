/*
 * Decides from registry and file checks whether the extension identified by OurVsxId still has to
 * be installed. MustInstallVsx asks GetEnabledVsxVersion about IDE versions 10.0 and 11.0, and
 * falls back to IsVisualStudioInstalled only if neither reports a version. GetEnabledVsxVersion
 * scans the per-user EnabledExtensions value names first, then the Extensions folder under the
 * directory from GetIdeDirectory. It keeps each version it finds in a static cache shared by all
 * callers. FindVsixInstaller reuses GetIdeDirectory, preferring 11.0 over 10.0.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace PostSharp.HQ.Vsx
{
    internal static class VsxUtilities
    {
        /// <summary>
        /// Matched case-insensitively as the prefix of value names under EnabledExtensions,
        /// followed by a comma.
        /// </summary>
        public const string OurVsxId = "B1E3658F-0093-4C51-B4D2-5B31354F3E77";

        // Tell whether PostSharp VSX is not installed or disabled.
        public static bool MustInstallVsx()
        {
            // If VS2010 is enabled and our extension is properly enabled then we're ok.
            if ( GetEnabledVsxVersion( "10.0", OurVsxId, "PostSharp.VisualStudio.dll" ) != null )
                return false;

            // If VS2012 is enabled and our extension is properly enabled then we're ok.
            if ( GetEnabledVsxVersion( "11.0", OurVsxId, "PostSharp.VisualStudio.dll" ) != null )
                return false;

            // In other cases, we must act if we've a VS installed.
            return IsVisualStudioInstalled( "11.0" )
                   || IsVisualStudioInstalled( "10.0" );
        }


        /// <summary>
        /// Returns true only when the version's machine key exists, has a non-empty InstallDir
        /// value and devenv.exe is in that folder; a SecurityException while opening the key yields
        /// false instead of propagating.
        /// </summary>
        public static bool IsVisualStudioInstalled( string version )
        {
            try
            {
                // A 4-byte IntPtr means a 32-bit process, which reads the plain path; a 64-bit
                // process goes through Wow6432Node to reach the 32-bit registry view.
                string applicationRegistryRootName = IntPtr.Size == 4 ? @"SOFTWARE\Microsoft\VisualStudio\" : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\";

                using ( RegistryKey key = Registry.LocalMachine.OpenSubKey( applicationRegistryRootName + version ) )
                {
                    if ( key == null )
                        return false;

                    string installDir = key.GetValue( "InstallDir" ) as string;
                    if ( string.IsNullOrEmpty( installDir ) )
                        return false;

                    return File.Exists( Path.Combine( installDir, "devenv.exe" ) );
                }
            }
            catch ( SecurityException )
            {
                return false;
            }
        }

        /// <summary>
        /// The caller owns the returned key and must dispose it; null means the version's key is
        /// absent.
        /// </summary>
        public static RegistryKey GetIdeRegistryKey( string version )
        {
            string applicationRegistryRootName = IntPtr.Size == 4 ? @"SOFTWARE\Microsoft\VisualStudio\" : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\";

            return Registry.LocalMachine.OpenSubKey( applicationRegistryRootName + version );
        }

        public static string GetIdeDirectory( RegistryKey applicationRegistryRoot )
        {
            // Concatenating a RegistryKey uses its ToString, the full name starting with
            // HKEY_LOCAL_MACHINE, which Registry.GetValue needs; it returns null when the key or
            // value is missing.
            return Registry.GetValue( applicationRegistryRoot + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
        }

        public static string GetIdeDirectory( string version )
        {
            using ( RegistryKey applicationRegistryRoot = GetIdeRegistryKey( version ) )
            {
                if ( applicationRegistryRoot == null )
                    return null;

                return Registry.GetValue( applicationRegistryRoot + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
            }
        }

        /// <summary>
        /// Returns the installer path or null; a 11.0 directory that lacks VsixInstaller.exe does
        /// not fall back to 10.0, because the ?? only skips a null directory.
        /// </summary>
        public static string FindVsixInstaller()
        {
            string ideDir = GetIdeDirectory( "11.0" ) ?? GetIdeDirectory( "10.0" );

            if ( ideDir == null )
                return null;

            string vsixInstallerPath = Path.Combine( ideDir, "VsixInstaller.exe" );

            if ( !File.Exists( vsixInstallerPath ) )
                return null;

            return vsixInstallerPath;
        }

        /// <summary>
        /// Maps vsVersion concatenated with id to the version found; only successful lookups are
        /// stored, so a null result is recomputed on every call.
        /// </summary>
        private static readonly Dictionary<string, Version> enabledVsxVersionCache = new Dictionary<string, Version>();

        /// <summary>
        /// Returns the first version found for id, or null; a cached entry short-circuits both the
        /// registry and the folder search.
        /// </summary>
        public static Version GetEnabledVsxVersion( string vsVersion, string id, string keyFileName )
        {
            string cacheKey = vsVersion + id;
            Version existingVersion;
            if ( enabledVsxVersionCache.TryGetValue( cacheKey, out existingVersion ) )
            {
                return existingVersion;
            }

            // Get the enabled extension GUID from the registry.
            using ( RegistryKey enabledExtensions =
                Registry
                    .CurrentUser
                    .OpenSubKey( string.Format( @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions", vsVersion ), false ) )
            {
                // Without an EnabledExtensions key, the search goes on in the Extensions folder.
                if ( enabledExtensions != null )
                {
                foreach (
                    string extensionInfo in enabledExtensions.GetValueNames() )
                {
                    if ( extensionInfo.StartsWith( id + ",", StringComparison.OrdinalIgnoreCase ) )
                    {
                        // we find an entry of the form:
                        // "<extensionName|T>,<structuredVersionGoesHere>" --> <1|systemUpgradeOnly>|<1|userUpgradeOnly>
                        // We don't care about the structure of the version, and return it as is.
                        Version enabledVersion = new Version( extensionInfo.Substring( id.Length + 1 ) );
                        enabledVsxVersionCache.Add( cacheKey, enabledVersion );
                        return enabledVersion;
                    }
                }
                }
            }

            // Find our extension in the Extensions folder of the IDE.

            string ideDirectory = GetIdeDirectory( vsVersion );
            if ( ideDirectory == null )
                return null;

            string extensionsDir = Path.Combine( ideDirectory, "Extensions" );

            if ( Directory.Exists( extensionsDir ) )
            {
                // The first subfolder holding keyFileName wins; that file's major, minor, build
                // and private version parts form the result.
                foreach ( string extensionDir in Directory.GetDirectories( extensionsDir ) )
                {
                    string extensionPath = Path.Combine( extensionDir, keyFileName );

                    if ( File.Exists( extensionPath ) )
                    {
                        Version version;

                        try
                        {
                            FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo( extensionPath );
                            version = new Version( versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart );
                        }
                        catch
                        {
                            // A file whose version info cannot be read is skipped and the next
                            // subfolder is tried.
                            continue;
                        }

                        enabledVsxVersionCache.Add( cacheKey, version );
                        return version;
                    }
                }
            }

            // Nothing found.
            return null;
        }
    }
}
