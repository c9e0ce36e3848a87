/*
 * Decides whether the extension package must be installed by probing the Windows registry and file
 * system for each listed Visual Studio version. MustInstallVsx combines two checks.
 * IsVisualStudioInstalled looks for the IDE registry key, devenv.exe and a servicing entry for one
 * of the listed editions. IsVsxInstalled looks for the package either in the per-user
 * enabled-extensions registry list or as a key file under the IDE's Extensions folder. Both
 * extension lookups skip directories listed under the per-user pending-deletions key. Extension
 * results are memoized in a static dictionary for the life of the process, so a later install is
 * not seen by the same process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Security;
using Microsoft.Win32;
using System.Linq;

namespace PostSharp.HQ.Vsx
{
    /// <summary>
    /// Utility methods exposed by <see cref="VsxUtilities"/>.
    /// </summary>
    public static class VsxUtilities
    {
        /// <summary>
        /// Descriptor probed by MustInstallVsx; an installed copy must reach version 3.0 to count.
        /// </summary>
        public static readonly VsxPackage OurVsxPackage =
            new VsxPackage( 
                "B1E3658F-0093-4C51-B4D2-5B31354F3E77",
                "PostSharp",
                false,
                "PostSharp.VisualStudio.dll",
                new Version( 3, 0 ),
                "postsharp",
                new Version(10, 0));

        /// <summary>
        /// Maps "{vsVersion}-{id}-{requiredVersion}", e.g. "12.0-&lt;id&gt;-3.0", to an earlier
        /// IsVsxInstalled result; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();

        /// <summary>
        /// Version ids probed by MustInstallVsx and FindVsixInstaller; each also needs a case in
        /// GetVisualStudioEditions, or IsVisualStudioInstalled reports it as absent.
        /// </summary>
        public static readonly string[] VsVersions = new[]{ "10.0", "11.0", "12.0" };

        /// <summary>
        /// Edition names used as subkey names under the servicing key for version 10.0; the next
        /// set plays the same role for 11.0 and 12.0.
        /// </summary>
        private static readonly ISet<string> vs10Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "VSTSCore", "VSTDCore", "PROCore" };

        private static readonly ISet<string> vs11Editions = new HashSet<string>( StringComparer.OrdinalIgnoreCase ) { "ultimate", "premium", "professional" };

        /// <summary>
        /// Determines whether PostSharp has to be installed in Visual Studio.
        /// </summary>
        /// <returns>
        /// true if at least one version of Visual Studio is installed and PostSharp is
        /// not installed in one of its above-installed versionof Visual Studio, otherwise false.
        /// </returns>
        public static bool MustInstallVsx()
        {
            // The extension check runs first, so if any version already has the package, the
            // Visual Studio probes are skipped. Example: a package found only under 11.0 gives
            // false even when 12.0 is installed without it.
            return 
                !VsVersions.Any( version => IsVsxInstalled( version, OurVsxPackage ) ) 
                && VsVersions.Any( IsVisualStudioInstalled );
        }

        /// <summary>
        /// Determines whether a given version of Visual Studio is installed.
        /// </summary>
        /// <param name="version">The version id (such as "12.0").</param>
        /// <returns>true when the version of Visual Studio is installed, otherwise
        /// false.</returns>
        public static bool IsVisualStudioInstalled( string version )
        {
            try
            {
                // A null key means this version left no IDE registry entry, so it is treated as
                // not installed.
                using (RegistryKey ideRegistry = GetIdeRegistryKey(version))
                {
                    if (ideRegistry == null)
                        return false;

                    // We need at least a Express edition for this version
                    var installDir = ideRegistry.GetValue("InstallDir") as string;
                    // An empty InstallDir, or one lacking devenv.exe, means there is no usable IDE
                    // binary for this version.
                    if (String.IsNullOrEmpty(installDir))
                        return false;
                    else if (!File.Exists(Path.Combine(installDir, "devenv.exe")))
                        return false;
                }

                // Check whether the VS version has been configured.
                var editions = GetVisualStudioEditions(version);

                // Versions outside the switch in GetVisualStudioEditions yield null here and are
                // reported as absent.
                if( editions == null )
                {
                    return false;
                }

                const string overallRegistryKey = @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\";
                // A 32-bit process (pointer size 4) reads the key directly; a 64-bit one inserts
                // Wow6432Node to read the 32-bit registry view.
                string registryKeyPattern = ( IntPtr.Size == 4 ? overallRegistryKey : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\" )
                                            + version + @"\";

                foreach (var edition in editions)
                {
                    // Registry.LocalMachine converts to its name, giving a full path such as
                    // HKEY_LOCAL_MACHINE\SOFTWARE\...\Servicing\12.0\professional.
                    // Registry.GetValue returns null when that key is missing and the default 0
                    // when only the Install value is missing, so both fail the test for 1.
                    var value = (int?)Registry.GetValue(Registry.LocalMachine + registryKeyPattern + edition, "Install", 0);
                    // The first edition whose Install value equals 1 is enough to report the
                    // version as installed.
                    if (value == 1)
                        return true;
                }

                return false;
            }
            catch (SecurityException)
            {
                // Lacking permission to read a key counts as not installed instead of failing the
                // caller.
                return false;
            }
            
        }

        /// <summary>
        /// Returns the shared static sets rather than copies; callers only enumerate them.
        /// </summary>
        private static ISet<string> GetVisualStudioEditions(string version)
        {
            switch (version)
            {
                case "10.0":
                    return vs10Editions;
                case "11.0":
                case "12.0":
                    return vs11Editions;
            }
            return null;
        }

        /// <summary>
        /// Gets the root registry key for IDE registry keys.
        /// </summary>
        /// <param name="version">The version of Microsoft Visual Studio.</param>
        public static RegistryKey GetIdeRegistryKey(string version)
        {
            // Applies the same 32/64-bit choice as the servicing key. OpenSubKey opens the key
            // read-only and returns null when the subkey does not exist; the caller must dispose a
            // non-null key.
            string registryKey = (IntPtr.Size == 4 ? @"SOFTWARE\Microsoft\VisualStudio\" : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\") + version;
            RegistryKey applicationRegistryRoot = Registry.LocalMachine.OpenSubKey(registryKey);
            return applicationRegistryRoot;
        }

        /// <summary>
        /// Gets the VS environment dir from the root IDE registry key.
        /// </summary>
        public static string GetIdeDirectory(RegistryKey applicationRegistryRoot)
        {
            // Precondition: applicationRegistryRoot is not null. Its ToString yields the full key
            // name, e.g. HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\VisualStudio\12.0, to which
            // \Setup\VS is appended; a missing key or value yields null.
            return Registry.GetValue(applicationRegistryRoot.ToString() + "\\Setup\\VS", "EnvironmentDirectory", null) as string;
        }

        /// <summary>
        /// Opens and disposes the IDE key itself and returns null when the version has no key, so
        /// callers may pass any version string.
        /// </summary>
        public static string GetIdeDirectory( string version )
        {
            using (RegistryKey applicationRegistryRoot = GetIdeRegistryKey(version))
            {
                if (applicationRegistryRoot == null)
                    return null;

                return Registry.GetValue(applicationRegistryRoot.ToString() + "\\Setup\\VS", "EnvironmentDirectory", null) as string;
            }
        }

        /// <summary>
        /// Finds the VsixInstaller path in the Visual Studio folder.
        /// </summary>
        public static string FindVsixInstaller()
        {
            string ideDirectory = null;
            // String ordering puts "12.0" before "11.0" and "10.0", so the newest version that has
            // an IDE directory is chosen.
            foreach (var version in VsVersions.OrderByDescending(s => s))
            {
                ideDirectory = GetIdeDirectory(version);
                if (ideDirectory != null)
                    break;
            }

            if (ideDirectory == null)
                return null;


            string vsixInstallerLocation = Path.Combine(ideDirectory, "VsixInstaller.exe");
            // Only the chosen version's directory is checked; an older version's installer is not
            // tried when this file is missing.
            if (!File.Exists(vsixInstallerLocation))
                return null;

            return vsixInstallerLocation;
        }

        /// <summary>
        /// Determines whether a given VSX package is installed for a given version of Visual Studio.
        /// </summary>
        public static bool IsVsxInstalled( string vsVersion, VsxPackage package )
        {
            bool result;

            // Because the required version is part of the key, asking for a different minimum runs
            // a fresh probe instead of reusing a cached answer.
            string key = string.Format("{0}-{1}-{2}", vsVersion, package.Id, package.RequiredVersion);
            if (!enabledVsxVersionCache.TryGetValue(key, out result))
            {
                // Read once per probe and shared by both lookups below, so each skips the same
                // pending directories.
                List<string> pendingDeletionDirectories = GetPendingDeletionDirectories(vsVersion);

                // The registry list is tried first; the directory scan runs only when the registry
                // finds no match.
                result =
                    IsVsxInstalledRegistry( vsVersion,
                        package.Id,
                        @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions",
                        package.RequiredVersion,
                        pendingDeletionDirectories )
                    || IsVsxInstalledFile( vsVersion,
                        package.KeyFileName,
                        package.RequiredVersion,
                        pendingDeletionDirectories );

                // Negative results are stored too, so a version without the package is not
                // rescanned in this process.
                enabledVsxVersionCache.Add(key, result);
            }
            return result;
        }

        private static bool IsVsxInstalledRegistry( string vsVersion, string id, string key, Version requiredVersion, List<string> pendingDeletionDirectories )
        {
            // The template's single {0} placeholder receives the version, e.g.
            // Software\Microsoft\VisualStudio\12.0\ExtensionManager\EnabledExtensions under the
            // current user.
            string fullKey = string.Format( key, vsVersion );
            using ( RegistryKey rkey = Registry.CurrentUser.OpenSubKey( fullKey, false ) )
            {
                if ( rkey != null )
                {
                    using ( rkey )
                    {
                        foreach ( var paramName in rkey.GetValueNames() )
                        {
                            string paramValue = rkey.GetValue( paramName ) as string;
                            // Each value name is "{id},{version}" and its data is the extension's
                            // install directory. An entry counts only if the id prefix matches
                            // case-insensitively, the directory still holds a manifest and it is
                            // not pending deletion.
                            if ( paramValue != null && paramName.StartsWith( id + ",", StringComparison.OrdinalIgnoreCase ) && ManifestExists( paramValue )
                                && !IsDeletionPending( pendingDeletionDirectories, paramValue ))
                            {
                                
                                // Get the version (the name is {id},{version}).
                                string strVersion = paramName.Substring( id.Length + 1 );

                                Version version;
                                
                                try
                                {
                                    version = new Version( strVersion );
                                }
                                catch ( Exception )
                                {
                                    continue;
                                }

                                if ( version >= requiredVersion )
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Number of directory levels below Extensions that IsVsxInstalledFileImpl examines.
        /// </summary>
        private const int extensionsDirectoriesNestingLevel = 3;

        private static bool IsVsxInstalledFile( string vsVersion, string keyFileName, Version requiredVersion, List<string> pendingDeletionDirectories, int recursiveLevel = extensionsDirectoriesNestingLevel )
        {
            // Scans only this version's IDE folder; no IDE directory or no Extensions subfolder
            // means not found.
            string ideDirectory = GetIdeDirectory( vsVersion );
            if ( ideDirectory == null )
                return false;

            string extensionsDirectory = Path.Combine( ideDirectory, "Extensions" );
            if ( !Directory.Exists( extensionsDirectory ) )
                return false;

            return IsVsxInstalledFileImpl( keyFileName, extensionsDirectory, recursiveLevel, pendingDeletionDirectories, requiredVersion );
        }

        private static List<string> GetPendingDeletionDirectories(string vsVersion)
        {
            List<string> result = new List<string>();
            // Values under this per-user key are directory paths. A missing key gives an empty
            // list, meaning nothing is pending.
            string pendingDirectoryName = string.Format("Software\\Microsoft\\VisualStudio\\{0}\\ExtensionManager\\PendingDeletions", vsVersion);
            using (RegistryKey rkey = Registry.CurrentUser.OpenSubKey(pendingDirectoryName, false))
            {
                if (rkey == null)
                {
                    return result;
                }
                try
                {
                    foreach (var paramName in rkey.GetValueNames())
                    {
                        var directoryName = rkey.GetValue(paramName) as string;
                        if (directoryName != null)
                        {
                            // Trailing backslashes are trimmed and text is lowercased so
                            // IsDeletionPending can match with plain list equality.
                            result.Add(directoryName.TrimEnd('\\').ToLowerInvariant());
                        }
                    }
                }
                finally
                {
                    rkey.Close();
                }
            }
            return result;
        }

        private static bool IsVsxInstalledFileImpl( string keyFileName, string parentDirectory, int recursiveLevel, List<string> pendingDeletionDirectories, Version requiredVersion )
        {
            // Depth trace with the default of 3: children of Extensions are checked at level 3,
            // their children at 2 and theirs at 1, where recursion stops. A key file three
            // directories below Extensions is therefore the deepest one found.
            foreach ( string dir in Directory.GetDirectories( parentDirectory ) )
            {
                // A pending-deletion directory is skipped together with its whole subtree, since
                // recursion happens only after this check.
                if (IsDeletionPending(pendingDeletionDirectories, dir))
                    continue;

                // Only a directory with a manifest is tested for the key file, but recursion into
                // it continues either way.
                if ( ManifestExists( dir ) )
                {
                    var vsixFile = Path.Combine(dir, keyFileName);
                    if (File.Exists(vsixFile))
                    {
                        try
                        {
                            var versionInfo = FileVersionInfo.GetVersionInfo( vsixFile );
                            // The version comes from the file's version resource. Any failure
                            // reading it is swallowed below, and the scan moves on to the next
                            // directory.
                            var assemblyVersion = new Version( versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart, versionInfo.FilePrivatePart );

                            if ( assemblyVersion >= requiredVersion )
                                return true;
                        }
                        // ReSharper disable EmptyGeneralCatchClause
                        catch ( Exception )
                        {
                        }
                        // ReSharper restore EmptyGeneralCatchClause
                    }
                }

                if ( recursiveLevel > 1 )
                {
                    if ( IsVsxInstalledFileImpl( keyFileName, dir, recursiveLevel - 1, pendingDeletionDirectories, requiredVersion ) )
                        return true;
                }
            }

            return false;
        }

        private static bool IsDeletionPending(List<string> pendingDeletionDirectories, string directory)
        {
            // Normalizes the same way as GetPendingDeletionDirectories, so "C:\Ext\Foo\" matches a
            // stored "c:\ext\foo".
            if (pendingDeletionDirectories.Contains(directory.TrimEnd('\\').ToLowerInvariant()))
            {
                // Pending for deletion during the next use.
                return true;
            }
            return false;
        }

        private static bool ManifestExists( string directory )
        {
            // The presence of a manifest file is what marks a directory as an installed extension,
            // in both the registry and the directory lookups.
            var fileName = Path.Combine( directory, "extension.vsixmanifest" );
            return File.Exists( fileName );
        }
    }
}
