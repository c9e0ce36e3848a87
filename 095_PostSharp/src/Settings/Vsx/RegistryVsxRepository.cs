/*
 * Detects Visual Studio installations and the installed versions of a given extension by reading
 * the registry and scanning the IDE's Extensions folder. Each public query first checks a static
 * per-process cache, then falls back to registry and file-system reads. Extension versions come
 * from two sources that are joined into one list: the per-user EnabledExtensions registry key and
 * key files found under Extensions. Both sources ignore directories listed under PendingDeletions
 * and directories without an extension.vsixmanifest. The same registry data also locates
 * VsixInstaller.exe, which is handed to the install task.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using PostSharp.Settings.Wizard.Progress;

namespace PostSharp.Settings.Vsx
{
    internal class RegistryVsxRepository : IVsxRepository
    {
        /// <summary>
        /// Cache of IsVsxInstalled results, keyed by "vsVersion-packageId-minimalVersion". It is
        /// static, so every instance shares it. Entries are never removed, so registry or file
        /// changes made later in the same process are not seen.
        /// </summary>
        private static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();
        /// <summary>
        /// Cache of the joined registry and file versions, keyed by "packageId-vsVersion". A
        /// sequence with no versions is cached too, so a missing extension is not searched for
        /// again.
        /// </summary>
        private static readonly Dictionary<string, Version[]> installedVsxVersionCache = new Dictionary<string, Version[]>();
        /// <summary>
        /// Cache of parsed UpdateVersion values, keyed by the full SKU version string. Only
        /// successful lookups are stored, so a missing or invalid value is read from the registry
        /// again on every call.
        /// </summary>
        private static readonly Dictionary<string, Version> visualStudioUpdateCache = new Dictionary<string, Version>();
        /// <summary>
        /// Edition subkey names under the Servicing key, one set per Visual Studio generation. All
        /// three sets compare names case-insensitively.
        /// </summary>
        private static readonly ISet<string> vs10Editions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "VSTSCore", "VSTDCore", "PROCore" };
        private static readonly ISet<string> vs11Editions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ultimate", "premium", "professional" };
        private static readonly ISet<string> vs14Editions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "pro", "enterprise", "community" };
        /// <summary>
        /// HKCU path; {0} is replaced by the Visual Studio version, for example "14.0".
        /// </summary>
        private const string enabledExtensionsRegistryKey = @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions";

        /// <summary>
        /// FindVsixInstaller tries these from newest to oldest. SupportedVisualStudioSkuVersions
        /// also exposes this array itself, so callers receive the same instance.
        /// </summary>
        private static readonly Version[] supportedVisualStudioSkuVersions =
            new Version[]
            {
                new Version( 11, 0 ),
                new Version( 12, 0 ),
                new Version( 14, 0 )

            };



        /// <summary>
        /// Returns true only if all of these checks pass: the IDE registry key exists, InstallDir
        /// names a folder that contains devenv.exe, the version maps to a known edition set, and at
        /// least one edition's Servicing key has Install equal to 1. A SecurityException raised
        /// while reading is logged and treated as not installed.
        /// </summary>
        public bool IsVisualStudioInstalled( string version )
        {
            try
            {
                // Make sure that the main installation directory exists.
                var ideRegistryKey = GetIdeRegistryKey( version );
                if (ideRegistryKey == null)
                {
                    return false;
                }

                // The IDE key is needed only for InstallDir, so it is disposed before the
                // Servicing lookups.
                using (ideRegistryKey)
                {
                    var installDir = ideRegistryKey.GetValue( "InstallDir" ) as string;
                    if (string.IsNullOrEmpty( installDir ))
                    {
                        TraceUtility.TraceInformation( "Value 'InstallDir' was not found in the registry key '{0}'.", ideRegistryKey );
                        return false;
                    }

                    // The directory has to contain at least, devenv.exe, or we'll consider the Visual Studio installation as broken.
                    if (!File.Exists( Path.Combine( installDir, "devenv.exe" ) ))
                    {
                        TraceUtility.TraceInformation( "File 'devenv.exe' was not found in the directory '{0}'.", installDir );
                        return false;
                    }
                }

                // Check the Visual Studio editions.
                var editions = GetVisualStudioEditions( version );
                if (editions == null)
                {
                    return false;
                }

                // Get the installation key.
                var wowBitness = IntPtr.Size == 4 ? "" : @"Wow6432Node\";
                var installationKey = @"\SOFTWARE\" + wowBitness + @"Microsoft\DevDiv\vs\Servicing\" + version + @"\";

                foreach (var edition in editions)
                {
                    // If the value equals 1, the product is installed.
                    int? installValue = (int?)Registry.GetValue( Registry.LocalMachine + installationKey + edition, "Install", 0 );
                    const int installed = 1;
                    if (installValue == installed)
                    {
                        TraceUtility.TraceInformation( "Detected installation of Visual Studio {0} {1}.", version, edition );
                        return true;
                    }
                }

                return false;
            }
            catch (SecurityException securityException)
            {
                TraceUtility.TraceInformation( securityException.Message );
                return false;
            }
        }

        /// <summary>
        /// Returns the highest version found in either source. LINQ Max over an empty sequence of a
        /// reference type returns null, so null means the extension was not found.
        /// </summary>
        public Version GetVsxInstalledVersion( string vsVersion, VsxPackage package )
        {
            return GetVsxInstalledVersions( vsVersion, package ).Max();
        }

        /// <summary>
        /// Example: if the installed versions are {4.1, 4.3} and minimalVersion is 4.2, then 4.3
        /// &gt;= 4.2 and the result is true. That result is cached under "14.0-&lt;id&gt;-4.2".
        /// </summary>
        public bool IsVsxInstalled( string vsVersion, VsxPackage package, Version minimalVersion )
        {
            var key = string.Format(
                "{0}-{1}-{2}",
                vsVersion,
                package.Id,
                minimalVersion );
            bool isEnabled;
            if (enabledVsxVersionCache.TryGetValue(key, out isEnabled))
            {
                
                TraceUtility.TraceInformation(
                    "Value found in cache: {0}={1}",
                    key,
                    isEnabled);
            }
            else
            {
                isEnabled = this.GetVsxInstalledVersions(vsVersion, package).Any(v => v >= minimalVersion);
                // Add cannot collide here, because this branch runs only after TryGetValue has
                // failed for the same key.
                enabledVsxVersionCache.Add(key, isEnabled);
            }

            return isEnabled;
        }

        /// <summary>
        /// ToArray forces the lazy registry iterator to run now. This means the cached array holds
        /// the results, not a deferred query that would read the registry again.
        /// </summary>
        private IEnumerable<Version> GetVsxInstalledVersions( string vsVersion, VsxPackage package )
        {
            var key = $"{package.Id}-{vsVersion}";
            Version[] installedVersions;
            if (!installedVsxVersionCache.TryGetValue( key, out installedVersions ))
            {
                // Read once and shared by both sources, so that a folder queued for deletion is
                // excluded from both.
                var pendingDeletionDirectories = GetPendingDeletionDirectories( vsVersion );

                installedVersions =
                    GetVsxInstalledVersionsFromRegistry( vsVersion, package.Id, enabledExtensionsRegistryKey, pendingDeletionDirectories )
                    .Concat( GetVsxInstalledVersionsFromFile( vsVersion, package.KeyFileName, pendingDeletionDirectories ) )
                    .ToArray();
                installedVsxVersionCache[key] = installedVersions;
            }
            return installedVersions;
        }

        /// <summary>
        /// Reads HKLM Servicing\&lt;major.minor&gt;\devenv\UpdateVersion. For example, SKU 14.0
        /// reads Servicing\14.0\devenv. Returns null when the key or the value is missing, or when
        /// the value does not parse as a Version.
        /// </summary>
        public Version GetVsUpdateVersion( Version skuVersion )
        {
            var key = skuVersion.ToString();

            Version version;
            if (visualStudioUpdateCache.TryGetValue( key, out version ))
            {
                return version;
            }

            var wowBitness = IntPtr.Size == 4 ? "" : @"Wow6432Node\";
            // ToString(2) keeps only major and minor, so a SKU of 14.0.25420 still maps to the
            // "14.0" subkey.
            var registryPath = @"SOFTWARE\" + wowBitness + $@"Microsoft\DevDiv\vs\Servicing\{skuVersion.ToString( 2 )}\devenv";
            var registryKey = Registry.LocalMachine.OpenSubKey( registryPath );
            if (registryKey == null)
            {
                TraceUtility.TraceInformation( "Registry key 'HKLM\\{0}' does not exist.", registryPath );
                return null;
            }

            var updateVersionString = registryKey.GetValue( "UpdateVersion" ) as string;
            if (updateVersionString == null)
            {
                TraceUtility.TraceInformation( "Value 'UpdateVersion' was not found in the registry key {0}.", registryKey );
                return null;
            }

            if (!Version.TryParse( updateVersionString, out version ))
            {
                TraceUtility.TraceInformation( "Invalid version format in 'UpdateVersion': {0}", updateVersionString );
                return null;
            }

            visualStudioUpdateCache.Add( key, version );
            return version;
        }



        /// <summary>
        /// The package argument is not used; the path depends only on which Visual Studio IDE
        /// directory is found first.
        /// </summary>
        private string GetInstallerPath( VsxPackage package )
        {
            return FindVsixInstaller();


        }


        public Version[] SupportedVisualStudioSkuVersions
        {
            get { return supportedVisualStudioSkuVersions; }
        }


        /// <summary>
        /// Always returns an empty sequence.
        /// </summary>
        public IEnumerable<MissingPrerequisite> GetMissingPrerequisites( VsxPackage package )
        {
            return Enumerable.Empty<MissingPrerequisite>();
        }


        /// <summary>
        /// The installer path is resolved every time a task is created and may be null when no
        /// VsixInstaller.exe was found.
        /// </summary>
        public IProgressTask CreateInstallVsxTask( VsxPackage package, bool hideTask )
        {
            return new InstallVsxTask( package,
                hideTask,
                this.GetInstallerPath( package ),
                string.Empty
            );


        }




        /// <summary>
        /// "11.0" and "12.0" share one edition set. Any other string is logged and returns null,
        /// which IsVisualStudioInstalled treats as not installed.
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
                default:
                    TraceUtility.TraceInformation( "Unrecognized Visual Studio version: '{0}'.", version );
                    return null;
            }
        }

        /// <summary>
        /// Returns an open key that the caller must dispose, or null when the key is absent. The
        /// 32-bit view is chosen the same way as in IsVisualStudioInstalled.
        /// </summary>
        public static RegistryKey GetIdeRegistryKey( string version )
        {
            var sysWow64 = IntPtr.Size == 4 ? "" : @"Wow6432Node\";
            var registryKey = @"SOFTWARE\" + sysWow64 + @"Microsoft\VisualStudio\" + version;

            var localMachine = Registry.LocalMachine;
            var ideRegistryKey = localMachine.OpenSubKey( registryKey );
            if (ideRegistryKey == null)
            {
                TraceUtility.TraceInformation( "Registry key 'HKLM\\{0}' does not exist.", registryKey );
            }
            return ideRegistryKey;
        }

        /// <summary>
        /// Builds the full path from the key's name, so the value is read through Registry.GetValue
        /// rather than a relative subkey. Returns null when Setup\VS or EnvironmentDirectory is
        /// missing.
        /// </summary>
        public static string GetIdeDirectory( RegistryKey applicationRegistryRoot )
        {
            var ideDirectory = Registry.GetValue( applicationRegistryRoot + @"\Setup\VS", "EnvironmentDirectory", null ) as string;
            return ideDirectory;
        }

        /// <summary>
        /// Same lookup as the overload above, but this overload opens and disposes the IDE key
        /// itself. Returns null when the IDE key does not exist.
        /// </summary>
        public static string GetIdeDirectory( string version )
        {
            var ideRegistryKey = GetIdeRegistryKey( version );
            if (ideRegistryKey == null)
            {
                return null;
            }

            string ideDirectory;
            using (ideRegistryKey)
            {
                ideDirectory = Registry.GetValue(ideRegistryKey + @"\Setup\VS", "EnvironmentDirectory", null) as string;
            }
            return ideDirectory;
        }

        /// <summary>
        /// Probes 14.0, then 12.0, then 11.0. The first version with an IDE directory is chosen. If
        /// that directory has no VsixInstaller.exe, null is returned and older versions are not
        /// tried.
        /// </summary>
        public static string FindVsixInstaller()
        {
            TraceUtility.TraceInformation( "RegistryVsxRepository: Searching for VsixInstaller.exe path." );

            string vsixInstallerDirectory = null;
            foreach (var skuVersion in supportedVisualStudioSkuVersions.OrderByDescending( s => s ))
            {
                vsixInstallerDirectory = GetIdeDirectory( skuVersion.ToString( 2 ) );
                if (vsixInstallerDirectory != null)
                {
                    break;
                }
            }

            if (vsixInstallerDirectory == null)
            {
                return null;
            }

            var vsixInstallerPath = Path.Combine(vsixInstallerDirectory, "VsixInstaller.exe");
            if (!File.Exists(vsixInstallerPath))
            {
                
                TraceUtility.TraceInformation("RegistryVsxRepository: File '" + vsixInstallerPath + "' does not exist.");
                return null;
            }
            
            TraceUtility.TraceInformation("RegistryVsxRepository: VsixInstaller.exe found: " + vsixInstallerPath);
            return vsixInstallerPath;
        }


      
        /// <summary>
        /// A lazy iterator: nothing is read until it is enumerated, and the key is disposed when
        /// enumeration ends. Each value name has the form "&lt;id&gt;,&lt;version&gt;" and its data
        /// is the extension's install directory.
        /// </summary>
        private static IEnumerable<Version> GetVsxInstalledVersionsFromRegistry( string vsVersion, string id, string key, List<string> pendingDeletionDirectories )
        {
            var switchableKey = string.Format(key, vsVersion);
            var enabledExtensionsRegistryKey = Registry.CurrentUser.OpenSubKey(switchableKey, writable: false);

            if (enabledExtensionsRegistryKey != null)
            {
                using (enabledExtensionsRegistryKey)
                {
                    foreach (var name in enabledExtensionsRegistryKey.GetValueNames())
                    {
                        var value = enabledExtensionsRegistryKey.GetValue(name) as string;

                        TraceUtility.TraceInformation(
                            "Inspecting value name '{0}'='{1}'.",
                            name,
                            value);

                        if (value == null)
                        {
                            TraceUtility.TraceInformation("Registry value is null.");
                        }
                        else
                        {
                            // The id prefix is matched case-insensitively. The trailing comma
                            // stops an id from matching a longer id that begins with the same
                            // text.
                            if (name.StartsWith(id + ",", StringComparison.OrdinalIgnoreCase)
                                && ManifestExists(value)
                                && !IsDeletionPending(pendingDeletionDirectories, value))
                            {
                                var versionString = name.Substring(id.Length + 1);
                                Version version;
                                try
                                {
                                    version = new Version(versionString);
                                }
                                catch (Exception)
                                {
                                    TraceUtility.TraceWarning(
                                        $"Cannot parse the version string '{versionString}'.");
                                    // An unparsable version is logged and skipped, and the other
                                    // value names are still checked.
                                    continue;
                                }
                                yield return version;
                            }
                        }
                    }
                }
            }
            else
            {
                TraceUtility.TraceInformation(
                    "Registry key HKCU\\{0} does not exist.",
                    switchableKey);
            }
        }

        /// <summary>
        /// Paths are normalized by removing trailing backslashes and converting to lower case.
        /// IsDeletionPending applies the same normalization, so "C:\Ext\A\" and "c:\ext\a" are
        /// treated as the same directory.
        /// </summary>
        private static List<string> GetPendingDeletionDirectories( string vsVersion )
        {
            var pendingDeletionDirectories = new List<string>();

            var pendingDeletionsKey =
                Registry.CurrentUser.OpenSubKey(
                    $@"Software\Microsoft\VisualStudio\{vsVersion}\ExtensionManager\PendingDeletions",
                    writable: false);

            if (pendingDeletionsKey != null)
            {
                try
                {
                    foreach (var name in pendingDeletionsKey.GetValueNames())
                    {
                        var value = pendingDeletionsKey.GetValue(name) as string;
                        TraceUtility.TraceInformation("Pending deletion: {0}={1}", name, value);

                        if (value != null)
                        {
                            pendingDeletionDirectories.Add(
                                value.TrimEnd('\\').ToLowerInvariant());
                        }
                    }
                }
                finally
                {
                    pendingDeletionsKey.Close();
                }
            }

            return pendingDeletionDirectories;
        }

        /// <summary>
        /// Exact match after normalization only: a subfolder of a pending directory does not match
        /// here. The folder scan avoids such subfolders by skipping the whole subtree.
        /// </summary>
        private static bool IsDeletionPending( List<string> pendingDeletionDirectories, string directory )
        {
            if (pendingDeletionDirectories.Contains(directory.TrimEnd('\\').ToLowerInvariant()))
            {
                TraceUtility.TraceInformation("Skipping this directory because of pending deletion.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an empty result when the IDE directory or its Extensions folder is missing.
        /// Otherwise it scans up to recursiveLevel folder levels below Extensions.
        /// </summary>
        private static IEnumerable<Version> GetVsxInstalledVersionsFromFile( string vsVersion, string keyFileName, List<string> pendingDeletionDirectories, int recursiveLevel = 3 )
        {
            var installedVersions = new List<Version>(8);

            var ideDirectory = GetIdeDirectory( vsVersion );
            if (ideDirectory == null)
            {
                return Enumerable.Empty<Version>();
            }

            var extensionsDirectory = Path.Combine( ideDirectory, "Extensions" );
            if (!Directory.Exists( extensionsDirectory ))
            {
                return Enumerable.Empty<Version>();
            }

            GetExtensionsDirectoriesWithInstalledVersions(
                keyFileName,
                extensionsDirectory,
                recursiveLevel,
                pendingDeletionDirectories,
                installedVersions);

            return installedVersions;
        }

        /// <summary>
        /// With recursiveLevel 3, the children of Extensions are checked at level 3, their children
        /// at level 2, and the next level at level 1, where recursion stops. Results are added to
        /// the shared installedVersions list.
        /// </summary>
        private static void GetExtensionsDirectoriesWithInstalledVersions( string keyFileName, string parentDirectory, int recursiveLevel, List<string> pendingDeletionDirectories, List<Version> installedVersions )
        {
            foreach (var directory in Directory.GetDirectories(parentDirectory))
            {
                TraceUtility.TraceInformation("Considering directory '{0}'", directory);

                // The continue also skips the recursion, so the whole subtree of a pending folder
                // is ignored.
                if (IsDeletionPending(pendingDeletionDirectories, directory))
                {
                    continue;
                }

                if (ManifestExists(directory))
                {
                    var interestingFilePath = Path.Combine(directory, keyFileName);
                    if (File.Exists(interestingFilePath))
                    {
                        TraceUtility.TraceInformation("Found file '{0}'.", interestingFilePath);
                        try
                        {
                            var interestingFile = FileVersionInfo.GetVersionInfo(interestingFilePath);
                            // Builds a four-part version from the file's version resource. A file
                            // without a version resource gives 0.0.0.0.
                            var version = new Version(interestingFile.FileMajorPart, interestingFile.FileMinorPart, interestingFile.FileBuildPart, interestingFile.FilePrivatePart);
                            TraceUtility.TraceInformation("Version = {0}", version);
                            installedVersions.Add(version);
                        }
                        catch (Exception e)
                        {
                            TraceUtility.TraceInformation("Cannot read version of file '{0}': {1}", interestingFilePath, e.Message);
                        }
                    }
                    else
                    {
                        TraceUtility.TraceInformation("File not found: '{0}'.", interestingFilePath);
                    }
                }

                // Runs even when this folder has no manifest, so extensions nested in plain
                // grouping folders are still found.
                if (recursiveLevel > 1)
                {
                    GetExtensionsDirectoriesWithInstalledVersions(keyFileName, directory, recursiveLevel - 1, pendingDeletionDirectories, installedVersions);
                }
            }
        }

        private static bool ManifestExists( string directory )
        {
            // If we find the main package file, we conclude that the extension is installed.
            var extensionManifestPath = Path.Combine(directory, "extension.vsixmanifest");

            if (!File.Exists(extensionManifestPath))
            {
                TraceUtility.TraceInformation("Skipping this directory because file '{0}' was not found.", extensionManifestPath);
                return false;
            }
            return true;
        }
    }
}
