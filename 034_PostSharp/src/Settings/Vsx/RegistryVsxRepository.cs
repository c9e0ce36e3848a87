/*
 * Detects Visual Studio 14.0 installations and the installed versions of a VSIX package, using the
 * registry and the file system, and locates VsixInstaller.exe to build install tasks. An
 * installation counts when three checks pass: the IDE key exists under HKLM, devenv.exe is in its
 * InstallDir, and a known edition has a successful servicing Install value. Package versions come
 * from two sources merged into one array: HKCU EnabledExtensions entries, and key files found by
 * scanning the IDE's Extensions folder. Both sources skip directories that are pending deletion or
 * lack a manifest. Results are held in static dictionaries for the life of the process and shared
 * by every instance.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;

namespace PostSharp.Settings.Vsx
{
    internal class RegistryVsxRepository : IVsxRepository
    {

        
        /// <summary>
        /// Keyed by "vsVersion-packageId-minimalVersion". Holds the answer of IsVsxInstalled so the
        /// registry and folder scan are not repeated for the same question during the process.
        /// </summary>
        private static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();
       
        /// <summary>
        /// Keyed by "packageId-vsVersion", the reverse order of the cache above. Holds the merged
        /// registry and file versions as a materialized array.
        /// </summary>
        readonly static Dictionary<string, Version[]> installedVsxVersionCache = new Dictionary<string, Version[]>();
        /// <summary>
        /// Keyed by the full SKU version string. Only successful UpdateVersion reads are stored, so
        /// a failed lookup is retried on the next call.
        /// </summary>
        readonly static Dictionary<string, Version> visualStudioUpdateCache = new Dictionary<string, Version>();

        /// <summary>
        /// Edition subkey names probed under the servicing key for version 14.0; comparison ignores
        /// case.
        /// </summary>
        static readonly ISet<string> vs14Editions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "pro", "enterprise", "community" };
        /// <summary>
        /// Only 14.0 is listed, so FindVsixInstaller and readers of
        /// SupportedVisualStudioSkuVersions see a single SKU.
        /// </summary>
        static readonly Version[] supportedVisualStudioSkuVersions = new[] { new Version( 14, 0)};

        /// <summary>
        /// Format string opened under HKCU; {0} is replaced by the IDE version, e.g. "14.0".
        /// </summary>
        private const string enabledExtensionsRegistryKey = @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions";
     

        /// <summary>
        /// Lazily yields a RegistryVisualStudioInstance for each key of VsxUtilities.VsVersions
        /// that passes IsVisualStudioInstalled, provided 14.0 itself passes first. Nothing runs
        /// until the sequence is enumerated.
        /// </summary>
        public IEnumerable<Vsx.VisualStudio.VisualStudioInstance> GetAllInstances()
        {
            if (this.IsVisualStudioInstalled("14.0"))
                foreach (var version in VsxUtilities.VsVersions.Keys)
                    if (this.IsVisualStudioInstalled(version))
                        yield return new Vsx.VisualStudio.RegistryVisualStudioInstance(version);
        }

        /// <summary>
        /// Returns true only when all four checks pass: the HKLM IDE key exists, its InstallDir
        /// holds devenv.exe, the version has a known edition list, and at least one edition's
        /// servicing Install value equals 1. A SecurityException while reading the registry is
        /// traced and yields false.
        /// </summary>
        public bool IsVisualStudioInstalled(string version)
        {
            try
            {
                using (var ideRegistryKey = GetIdeRegistryKey(version))
                {
                    if (ideRegistryKey == null)
                        return false;

                    using (ideRegistryKey)
                    {
                        var installDir = ideRegistryKey.GetValue("InstallDir") as string;
                        if (string.IsNullOrEmpty(installDir))
                        {
                            TraceUtility.TraceInformation("Value 'InstallDir' was not found in the registry key '{0}'.", ideRegistryKey);
                            return false;
                        }

                        if (!File.Exists(Path.Combine(installDir, "devenv.exe")))
                        {
                            TraceUtility.TraceInformation("File 'devenv.exe' was not found in the directory '{0}'.", installDir);
                            return false;
                        }
                    }
                }

                var editions = GetVisualStudioEditions(version);
                if (editions == null)
                {
                    return false;
                }

                // A 32-bit process reads SOFTWARE directly, which Windows redirects to the 32-bit
                // view. A 64-bit process names Wow6432Node explicitly, so both reach the same
                // 32-bit keys. For 14.0 the result ends in \Servicing\14.0\.
                var servicingBaseKey = (IntPtr.Size == 4 ? @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\" : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\") + version + @"\";

                foreach (var edition in editions)
                {
                    // Prefixing the HKEY_LOCAL_MACHINE root name gives Registry.GetValue a full
                    // path, e.g. ...\Servicing\14.0\pro. A missing key gives null and a missing
                    // value gives the default 0; neither matches 1.
                    var installValue = (int?) Registry.GetValue(Registry.LocalMachine + servicingBaseKey + edition, "Install", 0);
                    if (installValue == 1) // 1 is Install_SUCCEEDED
                    {
                        TraceUtility.TraceInformation("Detected installation of Visual Studio {0} {1}.",version,edition);
                        return true;
                    }
                }

                return false;
            }
            catch (SecurityException ex)
            {
                TraceUtility.TraceInformation(ex.Message);
                return false;
            }

        }

        /// <summary>
        /// Highest version found by the scan. Max over an empty sequence of Version returns null,
        /// so null means the package was not found.
        /// </summary>
        public Version GetVsxInstalledVersion(string vsVersion, VsxPackage package)
        {
            return GetVsxInstalledVersions(vsVersion, package).Max();
        }


        /// <summary>
        /// Answers whether any found version is at least minimalVersion. E.g. vsVersion "14.0", id
        /// "Pkg" and minimal 4.2 give the key "14.0-Pkg-4.2", and found versions 4.1 and 4.3 make
        /// the answer true. Both true and false are cached, so a package installed later in the
        /// same process is not noticed.
        /// </summary>
        public bool IsVsxInstalled(string vsVersion, VsxPackage package, Version minimalVersion)
        {

            string key = string.Format("{0}-{1}-{2}", vsVersion, package.Id, minimalVersion);

            bool result;
            if (enabledVsxVersionCache.TryGetValue(key, out result))
            {
                TraceUtility.TraceInformation("Value found in cache: {0}={1}", key, result);
                return result;
            }


            result = GetVsxInstalledVersions(vsVersion, package).Any(v => v >= minimalVersion);
            enabledVsxVersionCache.Add(key, result);
            return result;
        }

        /// <summary>
        /// Reads the UpdateVersion string from the HKLM servicing\&lt;major.minor&gt;\devenv key
        /// and parses it. A missing key, a missing value or unparsable text is traced and returns
        /// null without caching.
        /// </summary>
        public Version GetVsUpdateVersion(Version skuVersion, Vsx.VisualStudio.VisualStudioInstance instance)
        {
            var ianlId = skuVersion.ToString();
            Version version;
            if (visualStudioUpdateCache.TryGetValue(ianlId, out version))
                return version;

            // ToString(2) keeps major.minor, so 14.0 gives ...\Servicing\14.0\devenv. The
            // Wow6432Node choice follows the same bitness rule as IsVisualStudioInstalled.
            string path = (IntPtr.Size == 4 ? @"SOFTWARE\Microsoft\DevDiv\vs\Servicing\" : @"SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\") + skuVersion.ToString(2) + @"\devenv";
            RegistryKey key = Registry.LocalMachine.OpenSubKey(path);

            if (key == null)
            {
                TraceUtility.TraceInformation("Registry key 'HKLM\\{0}' does not exist.", path);
                return null;
            }
            var rawVersion = key.GetValue("UpdateVersion") as string;
            if (rawVersion == null)
            {
                TraceUtility.TraceInformation("Value 'UpdateVersion' was not found in the registry key {0}.", key);
                return null;
            }

            Version version2;

            // Version.TryParse accepts two to four numeric components, e.g. "14.0.25420"; anything
            // else returns null here.
            if (!Version.TryParse(rawVersion, out version2))
            {
                TraceUtility.TraceInformation("Invalid version format in 'UpdateVersion': {0}", rawVersion);
                return null;
            }

            visualStudioUpdateCache.Add(ianlId, version2);

            return version2;
        }

        private string GetInstallerPath()
        {
            return FindVsixInstaller();
        }

        public Version[] SupportedVisualStudioSkuVersions => supportedVisualStudioSkuVersions;

        public IEnumerable<MissingPrerequisite> GetMissingPrerequisites(
            VsxPackage package, Vsx.VisualStudio.VisualStudioInstance studioInstance)
        {
            return Enumerable.Empty<MissingPrerequisite>();
        }


        /// <summary>
        /// The installer path comes from FindVsixInstaller and is null when no IDE directory or
        /// VsixInstaller.exe is found.
        /// </summary>
        public Wizard.Progress.IProgressTask CreateInstallVsxTask(
            Installation.EligibleInstallationInstance instance, bool hideTask)
        {
            return new InstallVsxTask(instance, hideTask, this.GetInstallerPath(),
                string.Empty);
        }

        /// <summary>
        /// Only "14.0" is recognized. Any other version gets null, which makes
        /// IsVisualStudioInstalled return false.
        /// </summary>
        private static ISet<string> GetVisualStudioEditions(string version)
        {
            switch (version)
            {
                case "14.0":
                    return vs14Editions;
                default:
                    TraceUtility.TraceInformation("Unrecognized Visual Studio version: '{0}'.", version);
                    return null;
            }
        }

        /// <summary>
        /// Returns the open HKLM key for the IDE version, or null when it is missing; the caller
        /// owns the key and must dispose it. E.g. "14.0" in a 64-bit process opens
        /// SOFTWARE\Wow6432Node\...\VisualStudio\14.0.
        /// </summary>
        public static RegistryKey GetIdeRegistryKey(string version)
        {
            var path = (IntPtr.Size == 4 ? @"SOFTWARE\Microsoft\VisualStudio\" : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\") + version;
            var regvalue = Registry.LocalMachine.OpenSubKey(path);

            if (regvalue == null)
            {
                TraceUtility.TraceInformation("Registry key 'HKLM\\{0}' does not exist.", path);
            }

            return regvalue;
        }

        /// <summary>
        /// Builds a full path from the key's name, since RegistryKey.ToString gives the HKEY_...
        /// path, and reads EnvironmentDirectory from its Setup\VS subkey. Registry.GetValue returns
        /// null when that subkey is missing, and a non-string value also gives null.
        /// </summary>
        public static string GetIdeDirectory(RegistryKey applicationRegistryRoot)
        {
            return
                Registry.GetValue(applicationRegistryRoot + @"\Setup\VS", "EnvironmentDirectory", null) as string;
        }

        public static string GetIdeDirectory(string version)
        {
            // The key is opened only for its name and is disposed once the value is read.
            using (RegistryKey key = GetIdeRegistryKey(version))
            {
                if (key == null)
                    return null;

                return
                    Registry.GetValue(key + @"\Setup\VS", "EnvironmentDirectory", null) as string;
            }
        }


        public static string FindVsixInstaller()
        {
            TraceUtility.TraceInformation("RegistryVsxRepository: Searching for VsixInstaller.exe path.");

            string vsDir = null;

            // Tries SKUs newest first and keeps the first one that has an EnvironmentDirectory. If
            // that directory lacks VsixInstaller.exe, the method returns null without falling back
            // to an older SKU.
            foreach (var sku in supportedVisualStudioSkuVersions.OrderByDescending(s => s))
            {
                vsDir = GetIdeDirectory(sku.ToString(2));
                if (vsDir != null)
                    break;
            }


            if (vsDir == null)
            {
                return null;
            }

            var vsixInstallerPath = Path.Combine(vsDir, "VsixInstaller.exe");

            if (!File.Exists(vsixInstallerPath))
            {
                TraceUtility.TraceInformation("RegistryVsxRepository: File '" + vsixInstallerPath + "' does not exist.");
                return null;
            }

            TraceUtility.TraceInformation("RegistryVsxRepository: VsixInstaller.exe found: " + vsixInstallerPath);

            return vsixInstallerPath;
        }

        /// <summary>
        /// Merges registry and folder results and materializes them with ToArray, which also runs
        /// the lazy registry iterator to completion and disposes its key. A version found by both
        /// sources appears twice, which does not affect Max or Any. The pending-deletion list is
        /// read once and shared by both sources.
        /// </summary>
        private IEnumerable<Version> GetVsxInstalledVersions(string vsVersion, VsxPackage package)
        {
            string key = string.Format("{0}-{1}", package.Id, vsVersion);
            Version[] installedPackages;
            if (!installedVsxVersionCache.TryGetValue(key, out installedPackages))
            {
                var pendingDeletionDirectories = GetPendingDeletionDirectories(vsVersion);

                installedPackages =
                    GetVsxInstalledVersionsFromRegistry(vsVersion, package.Id, enabledExtensionsRegistryKey, pendingDeletionDirectories)
                       .Concat(GetVsxInstalledVersionsFromFile(vsVersion, package.KeyFileName, pendingDeletionDirectories))
                       .ToArray();

                installedVsxVersionCache[key] = installedPackages;
            }

            return installedPackages;
        }

        /// <summary>
        /// Lazy iterator over HKCU EnabledExtensions for vsVersion. Each value name has the form
        /// "id,version" and its data is the extension directory. E.g. id "Pkg" and name "Pkg,4.2.0"
        /// yield 4.2.0 when that directory has extension.vsixmanifest and is not pending deletion.
        /// </summary>
        static IEnumerable<Version> GetVsxInstalledVersionsFromRegistry(string vsVersion, string id, string key, List<string> pendingDeletionDirectories)
        {
            string registryVersionKeyPath = string.Format(key, vsVersion);
            RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(registryVersionKeyPath, false);
            if (registryKey != null)
            {
                using (registryKey)
                {
                    foreach (var valueName in registryKey.GetValueNames())
                    {
                        string value = registryKey.GetValue(valueName) as string;

                        TraceUtility.TraceInformation("Inspecting value name '{0}'='{1}'.", valueName, value);

                        if (value == null)
                        {
                            TraceUtility.TraceInformation("Registry value is null.");
                            continue;
                        }


                        // Matching on the id plus the comma keeps "Pkg2,1.0" from matching "Pkg";
                        // case is ignored.
                        if (!valueName.StartsWith(id + ",", StringComparison.OrdinalIgnoreCase)) continue;

                        if (!ManifestExists(value)) continue;

                        if (IsDeletionPending(pendingDeletionDirectories, value)) continue;

                        // Skips the id and the comma: for "Pkg,4.2.0", Substring(4) gives "4.2.0".
                        var versionString = valueName.Substring(id.Length + 1);

                        Version version;
                        try
                        {
                            // The Version constructor throws on malformed text, so a bad entry is
                            // traced as a warning and skipped instead of ending the enumeration.
                            version = new Version(versionString);
                        }
                        catch (Exception)
                        {
                            TraceUtility.TraceWarning($"Cannot parse the version string '{versionString}'.");
                            continue;
                        }

                        yield return version;
                    }
                }
            }
            else
            {
                TraceUtility.TraceInformation("Registry key HKCU\\{0} does not exist.", registryVersionKeyPath);
            }
        }

        /// <summary>
        /// Collects directory paths from HKCU ...\{vsVersion}\ExtensionManager\PendingDeletions,
        /// and returns an empty list when the key is absent. The finally block closes the key even
        /// if reading a value throws.
        /// </summary>
        static List<string> GetPendingDeletionDirectories(string vsVersion)
        {
            List<string> pendingDeletion = new List<string>();

            var pendingDeltiionsKey = Registry.CurrentUser.OpenSubKey(
                string.Format(@"Software\Microsoft\VisualStudio\{0}\ExtensionManager\PendingDeletions", vsVersion), false);

            if (pendingDeltiionsKey != null)
            {
                try
                {
                    foreach (var name in pendingDeltiionsKey.GetValueNames())
                    {
                        var value = pendingDeltiionsKey.GetValue(name) as string;

                        TraceUtility.TraceInformation("Pending deletion: {0}={1}", name, value);

                        if (value != null)
                        {
                            // We need to trim the terminal '\' and turn the string to lower-case because path comparison in
                            // extensions.configuredextensions are different than in the registry.
                            pendingDeletion.Add(value.TrimEnd('\\').ToLowerInvariant());

                        }
                    }
                }
                finally
                {
                    pendingDeltiionsKey.Close();

                }
            }

            return pendingDeletion;
        }

        /// <summary>
        /// Scans the IDE's Extensions folder and returns empty when the IDE directory or that
        /// folder is missing. With recursiveLevel 3 the scan covers the children, grandchildren and
        /// great-grandchildren of Extensions. Unlike the registry source, the list is filled
        /// eagerly.
        /// </summary>
        static IEnumerable<Version> GetVsxInstalledVersionsFromFile(string vsVersion, string keyFileName, List<string> pendingDeletionDirectories, int recursiveLevel = 3)
        {
            List<Version> recursiveInstalledVersions = new List<Version>(8);

            string dir = GetIdeDirectory(vsVersion);

            if (dir == null)
                return Enumerable.Empty<Version>();

            var extensionsDir = Path.Combine(dir, "Extensions");

            if (!Directory.Exists(extensionsDir))
                return Enumerable.Empty<Version>();

            GetVsxInstalledVersionsFromFileImpl(keyFileName, extensionsDir, recursiveLevel, pendingDeletionDirectories, recursiveInstalledVersions);
            return recursiveInstalledVersions;
        }

        /// <summary>
        /// Appends to installedVersions instead of returning a result, so every recursion level
        /// shares one list.
        /// </summary>
        private static void GetVsxInstalledVersionsFromFileImpl(string keyFileName, string parentDirectory, int recursiveLevel, List<string> pendingDeletionDirectories, List<Version> installedVersions)
        {
            foreach (var extensionDir in Directory.GetDirectories(parentDirectory))
            {
                TraceUtility.TraceInformation("Considering directory '{0}'", extensionDir);


                // The continue comes before the recursion, so a pending-deletion directory is
                // skipped together with everything below it.
                if (IsDeletionPending(pendingDeletionDirectories, extensionDir)) continue;

                // A directory without a manifest contributes no version but is still searched
                // below.
                if (ManifestExists(extensionDir))
                {
                    var keyFilePath = Path.Combine(extensionDir, keyFileName);
                    if (File.Exists(keyFilePath))
                    {

                        TraceUtility.TraceInformation("Found file '{0}'.", keyFilePath);

                        try
                        {
                            var versionInfo = FileVersionInfo.GetVersionInfo(keyFilePath);

                            // Builds the version from the key file's four file-version parts, e.g.
                            // 4.2.10.0. Failures reading the file are traced and the directory
                            // adds nothing.
                            Version version = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart,
                                versionInfo.FileBuildPart, versionInfo.FilePrivatePart);

                            TraceUtility.TraceInformation("Version = {0}", version);

                            installedVersions.Add(version);
                        }
                        catch (Exception exc)
                        {
                            TraceUtility.TraceInformation("Cannot read version of file '{0}': {1}", keyFilePath, exc.Message);
                        }
                    }
                    else
                    {
                        TraceUtility.TraceInformation("File not found: '{0}'.", keyFilePath);
                    }

                }



                // Level 3 at the children of Extensions becomes 2, then 1, where recursion stops.
                if (recursiveLevel > 1)
                {

                    GetVsxInstalledVersionsFromFileImpl(keyFileName, extensionDir, recursiveLevel - 1,
                        pendingDeletionDirectories, installedVersions);
                }
            }
        }

        /// <summary>
        /// Normalizes the same way as GetPendingDeletionDirectories, removing the trailing
        /// backslash and lower-casing invariantly, then matches by exact string, so C:\Ext\A\ and
        /// c:\ext\a match.
        /// </summary>
        private static bool IsDeletionPending(List<string> pendingDeletionDirectories, string directory)
        {
            if (pendingDeletionDirectories.Contains(directory.TrimEnd('\\').ToLowerInvariant()))
            {
                TraceUtility.TraceInformation("Skipping this directory because of pending deletion.");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Used for both registry directory values and scanned folders; a directory counts only if
        /// it contains extension.vsixmanifest.
        /// </summary>
        private static bool ManifestExists(string directory)
        {
            var manifestPath = Path.Combine(directory, "extension.vsixmanifest");

            if (!File.Exists(manifestPath))
            {
                TraceUtility.TraceInformation("Skipping this directory because file '{0}' was not found.", manifestPath);
                return false;
            }

            return true;
        }
    }
}
