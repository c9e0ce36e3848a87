/*
 * Decides whether this product's Visual Studio extensions still need installing by reading the
 * Windows registry and each IDE's Extensions directory. MustInstallVsx and
 * MustInstallVsxUnobtrusive run two checks for each version string in VsVersions:
 * IsVisualStudioInstalled, which looks at the install directory, devenv.exe and an edition
 * servicing flag, and IsVsxInstalled. IsVsxInstalled first looks for an enabled-extension entry in
 * the current user's registry, then searches the Extensions folder for the package's key file.
 * Both searches skip directories queued for deletion. IsVsxInstalled results are memoized in a
 * static dictionary for the life of the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;
using PostSharp.Sdk.User;

namespace PostSharp.HQ.Vsx
{
    public static class VsxUtilities
    {
        /// <summary>
        /// Both entries give a local .vsix file and no search term, which satisfies the constructor
        /// check. The first supports exactly 11.0 and 12.0; the second supports any IDE from 14.0
        /// upward.
        /// </summary>
        public static readonly VsxPackage[] OurVsxPackages =
            {
                new VsxPackage(
                    "B1E3658F-0093-4C51-B4D2-5B31354F3E77",
                    "PostSharp extension for Visual Studio 2013 (or Visual Studio 2012)",
                    false,
                    "PostSharp.VisualStudio.Package.VS11.0.dll",
                    new Version(4, 0),
                    null, // search term
                    "PostSharp.VisualStudio.v11.0.vsix",
                    new[] { new Version(11, 0), new Version(12, 0) }),
                new VsxPackage(
                    "34FD9961-296E-432B-9394-DD3BF15E2F05",
                    "PostSharp extension for Visual Studio 14.0",
                    false,
                    "PostSharp.VisualStudio.Package.VS14.0.dll",
                    new Version(4, 0),
                    null, // search term
                    "PostSharp.VisualStudio.v14.0.vsix",
                    new Version(14, 0))
                };

        /// <summary>
        /// Keyed by Visual Studio version, package id and required version. Entries are only ever
        /// added, never removed or refreshed.
        /// </summary>
        private static readonly Dictionary<string, bool> enabledVsxVersionCache = new Dictionary<string, bool>();

        /// <summary>
        /// Each string goes both to IsVsSupported, which parses it, and into registry paths, so it
        /// must parse as a version and be written the way the registry names it.
        /// </summary>
        public static readonly string[] VsVersions =
        {
            "11.0",
            "12.0",
            "14.0",
        };

        /// <summary>
        /// Edition subkey names probed under the servicing key for version 10.0.
        /// </summary>
        private static readonly ISet<string> vs10Editions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
          "VSTSCore",
          "VSTDCore",
          "PROCore"
        };

        /// <summary>
        /// Edition names probed for 11.0, 12.0 and 14.0. An IDE counts as installed if any one of
        /// them has Install set to 1.
        /// </summary>
        private static readonly ISet<string> vs11Editions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
          "ultimate",
          "premium",
          "professional"
        };

        /// <summary>
        /// True only when every package with an installed supported IDE needs installing. One package
        /// already present in a supported IDE is enough to return false.
        /// </summary>
        public static bool MustInstallVsx()
        {
            var packages = OurVsxPackages.Where(p => VsVersions.Any(v => p.IsVsSupported(v) && IsVisualStudioInstalled(v))).ToArray();
            return packages.Any() && packages.All(p => MustInstallVsxUnobtrusive(p));
        }

        public static bool MustInstallVsxUnobtrusive(VsxPackage package)
        {
            // Every version in VsVersions is checked here, not only the supported ones, so an
            // extension found in any listed IDE means there is nothing to install.
            if (VsVersions.Any(version => IsVsxInstalled(version, package)))
            {
                return false;
            }

            // Otherwise installation is needed only when some supported IDE is actually present.
            return VsVersions.Any(v => package.IsVsSupported(v) && IsVisualStudioInstalled(v) );
        }

        /// <summary>
        /// Unlike MustInstallVsxUnobtrusive, every installed supported IDE version must have the extension.
        /// When no version is supported, All is true and nothing needs installing.
        /// </summary>
        public static bool MustInstallVsx(VsxPackage package)
        {
            // Lazily evaluated, so each enumeration repeats the registry and file checks in
            // IsVisualStudioInstalled.
            var supportedVersions = VsVersions.Where(v => package.IsVsSupported(v) && IsVisualStudioInstalled(v));
            if (supportedVersions.All(v => IsVsxInstalled(v, package)))
            {
                return false;
            }

            // Reaching this line means some supported, installed version lacks the extension, so
            // the condition holds and this returns true.
            return VsVersions.Any(v => package.IsVsSupported(v) && IsVisualStudioInstalled(v));
        }

        public static bool IsVisualStudioInstalled(string version)
        {
            try
            {
                // A missing VisualStudio key yields null, and the check ends as not installed.
                using (RegistryKey ideKey = GetIdeRegistryKey(version))
                {
                    if (ideKey == null)
                        return false;

                    var installPath = ideKey.GetValue("InstallDir") as string;
                    if (string.IsNullOrEmpty(installPath))
                        return false;

                    // Requires devenv.exe inside InstallDir, so a leftover registry key without
                    // the executable does not count.
                    if (!File.Exists(Path.Combine(installPath, "devenv.exe")))
                        return false;
                }

                var editions = GetVisualStudioEditions(version);
                if (editions == null)
                    return false;

                // A 32-bit process uses the plain path and a 64-bit process uses the Wow6432Node
                // path, so both reach the same 32-bit registry view. The path is later prefixed
                // with the LocalMachine key name to form a full path for Registry.GetValue.
                string regKey = (IntPtr.Size == 4
                        ? @"\SOFTWARE\Microsoft\DevDiv\vs\Servicing\"
                        : @"\SOFTWARE\Wow6432Node\Microsoft\DevDiv\vs\Servicing\")
                        + version + @"\";

                foreach (string edition in editions)
                {
                    // The default 0 comes back when the value is absent. Registry.GetValue returns
                    // null when the key itself is missing, and the nullable cast keeps that null.
                    int? installed = (int?)Registry.GetValue(Registry.LocalMachine + regKey + edition, "Install", 0);
                    if (installed == 1 && installed.HasValue)
                        return true;
                }

                return false;
            }
            catch (SecurityException)
            {
                // A denied registry read is reported as not installed instead of being passed to
                // the caller.
                return false;
            }
        }

        private static ISet<string> GetVisualStudioEditions(string version)
        {
            // Versions other than 10.0, 11.0, 12.0 and 14.0 get null, which
            // IsVisualStudioInstalled reports as not installed.
            switch (version)
            {
                case "10.0":
                    return vs10Editions;
                case "11.0":
                case "12.0":
                case "14.0":
                    return vs11Editions;
                default:
                    return null;
            }
        }

        public static RegistryKey GetIdeRegistryKey(string version)
        {
            // Same bitness choice as the servicing path. OpenSubKey returns null when the key is
            // absent, and the caller owns the returned key and must dispose it.
            string applicationKeyName = (IntPtr.Size == 4
                ? @"SOFTWARE\Microsoft\VisualStudio\" : @"SOFTWARE\Wow6432Node\Microsoft\VisualStudio\") + version;
            RegistryKey applicationKey = Registry.LocalMachine.OpenSubKey(applicationKeyName);

            return applicationKey;
        }

        public static string GetIdeDirectory(RegistryKey applicationRegistryRoot)
        {
            // The key's ToString gives its full name starting with HKEY_LOCAL_MACHINE, which
            // Registry.GetValue needs. The result is null if the Setup\VS key or the value is
            // missing.
            return Registry.GetValue(applicationRegistryRoot + @"\Setup\VS", "EnvironmentDirectory", null) as string;
        }

        public static string GetIdeDirectory(string version)
        {
            RegistryKey applicationKey = GetIdeRegistryKey(version);

            if (applicationKey == null)
            {
                return null;
            }

            // Disposes the key opened above once its name has been used.
            using (applicationKey)
            {
                return Registry.GetValue(applicationKey + @"\Setup\VS", "EnvironmentDirectory", null) as string;
            }
        }

        public static string FindVsixInstaller()
        {
            string ideDirectory = null;

            // Descending string order tries 14.0, then 12.0, then 11.0, and the loop stops at the
            // first IDE that has an environment directory.
            foreach (string version in VsVersions.OrderByDescending(s => s))
            {
                ideDirectory = GetIdeDirectory(version);
                if (ideDirectory != null)
                {
                    break;
                }
            }

            if (ideDirectory == null)
            {
                return null;
            }

            string vsixInstaller = Path.Combine(ideDirectory, "VsixInstaller.exe");

            // Only the newest IDE found is checked: if it lacks VsixInstaller.exe, null is
            // returned without trying older versions.
            if (!File.Exists(vsixInstaller))
            {
                return null;
            }

            return vsixInstaller;
        }


        public static bool IsVsxInstalled(string vsVersion, VsxPackage package)
        {
            // For version 14.0 and RequiredVersion 4.0, the key is "14.0-", then the package id,
            // then "-4.0".
            string cacheKey = string.Format("{0}-{1}-{2}", vsVersion, package.Id, package.RequiredVersion);
            bool result;
            if (enabledVsxVersionCache.TryGetValue(cacheKey, out result))
            {
                return result;
            }

            var pendingDeletionDirectories = GetPendingDeletionDirectories(vsVersion);
            // The registry check runs first and short-circuits, so the file search over the
            // Extensions folder runs only when no enabled entry qualifies.
            result = IsVsxInstalledRegistry(vsVersion, package.Id, @"Software\Microsoft\VisualStudio\{0}\ExtensionManager\EnabledExtensions",
                package.RequiredVersion, pendingDeletionDirectories) ||
                     IsVsxInstalledFile(vsVersion, package.KeyFileName, package.RequiredVersion, pendingDeletionDirectories);
            // Negative results are cached too, so an extension installed later in the same process
            // is still reported as absent.
            enabledVsxVersionCache.Add(cacheKey, result);
            return result;
        }

        private static bool IsVsxInstalledRegistry(string vsVersion, string id,
            string key,
            Version requiredVersion,
            List<string> pendingDeletionDirectories)
        {
            string registryKey = string.Format(key, vsVersion);
            // Opens the current user's key read-only, after the version has filled the {0}
            // placeholder in key.
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(registryKey, false);

            if (rk != null)
            {
                using (rk)
                {
                    foreach (string keyName in rk.GetValueNames())
                    {
                        string keyValue = rk.GetValue(keyName) as string;
                        // Value names have the form id,version, and the value data is the
                        // extension's directory. That directory must still hold a manifest and
                        // must not be queued for deletion.
                        if (keyValue != null &&
                            keyName.StartsWith(id + ",", StringComparison.OrdinalIgnoreCase)   && 
                            ManifestExists(keyValue) &&
                            !IsDeletionPending(pendingDeletionDirectories, keyValue))
                        {
                            // Takes the text after the id and comma: the name "X,4.1.0" with id
                            // "X" gives "4.1.0", and since 4.1.0 >= 4.0 the method returns true.
                            string versionString = keyName.Substring(id.Length + 1);
                            Version version;
                            try
                            {
                                version = new Version(versionString);
                            }
                            catch (Exception) // ignore invalid version numbers
                            {
                                continue;
                            }

                            if (version >= requiredVersion)
                            {
                                return true;
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// With recursiveLevel 3, the search reaches directories up to three levels below
        /// Extensions.
        /// </summary>
        private static bool IsVsxInstalledFile(string vsVersion, string keyFileName, Version requiredVersion, List<string> pendingDeletionDirectories, int recursiveLevel = 3)
        {
            string ideDirectory = GetIdeDirectory(vsVersion);
            if (ideDirectory == null)
            {
                return false;
            }

            // Extensions is looked up inside the IDE's environment directory.
            string extensionDirectory = Path.Combine(ideDirectory, "Extensions");
            if (!Directory.Exists(extensionDirectory))
            {
                return false;
            }

            return IsVsxInstalledFileImpl(keyFileName, extensionDirectory, recursiveLevel,
                pendingDeletionDirectories, requiredVersion);
        }

        private static List<string> GetPendingDeletionDirectories(string vsVersion)
        {
            List<string> pendingDeletionDirectories = new List<string>();
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(
                string.Format(@"Software\Microsoft\VisualStudio\{0}\ExtensionManager\PendingDeletions", vsVersion),
                false);
            if (rk != null)
            {
                try
                {
                    foreach (string valueName in rk.GetValueNames())
                    {
                        string valueValue = rk.GetValue(valueName) as string;
                        if (valueValue != null)
                        {
                            // Paths are normalized by dropping trailing backslashes and
                            // lowercasing, which is the form IsDeletionPending compares against.
                            pendingDeletionDirectories.Add(valueValue.TrimEnd('\\').ToLowerInvariant());
                        }
                    }
                }
                finally
                {
                    // Close in finally releases the key even if reading a value throws.
                    rk.Close();
                }
            }
            return pendingDeletionDirectories;
        }

        private static bool IsVsxInstalledFileImpl(string keyFileName, string parentDirectory, int recursiveLevel, List<string> pendingDeletionDirectories, Version requiredVersion)
        {
            foreach (var subDirectory in Directory.GetDirectories(parentDirectory))
            {
                // A pending directory is skipped together with its whole subtree, because the
                // continue also bypasses the recursion below.
                if (IsDeletionPending(pendingDeletionDirectories, subDirectory))
                {
                    continue;
                }

                if (ManifestExists(subDirectory))
                {
                    string keyFile = Path.Combine(subDirectory, keyFileName);
                    if (File.Exists(keyFile))
                    {
                        try
                        {
                            var versionInfo = FileVersionInfo.GetVersionInfo(keyFile);
                            Version otherVersion = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart,
                                                               versionInfo.FileBuildPart, versionInfo.FilePrivatePart);
                            if (otherVersion >= requiredVersion)
                            {
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                            // empty
                        }
                    }
                }


                // Recurses whether or not this directory had a manifest, lowering the depth each
                // time: 3 at the children of Extensions, 2 at grandchildren, 1 at
                // great-grandchildren, where recursion stops.
                if (recursiveLevel > 1 && IsVsxInstalledFileImpl(keyFileName, subDirectory, recursiveLevel - 1, pendingDeletionDirectories, requiredVersion))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsDeletionPending(List<string> pendingDeletionDirectories, string directory)
        {
            // Exact match on the normalized path, so a child of a pending directory is not itself
            // reported as pending.
            if (pendingDeletionDirectories.Contains(directory.TrimEnd('\\').ToLowerInvariant()))
            {
                return true;
            }
            return false;
        }


        private static bool ManifestExists(string directory)
        {
            // Only checks that the manifest file exists, not what it contains.
            string vsixManifest = Path.Combine(directory, "extension.vsixmanifest");
            if (!File.Exists(vsixManifest))
            {
                return false;
            }
            return true;
        }
    }
}
