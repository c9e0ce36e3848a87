/*
 * Reports the highest .NET Framework version named by a subkey of the v4.0.30319 SKUs registry
 * key, formatted as "v" plus the version. The result is cached in a static field, so the registry
 * is read once per process. Execute returns false and leaves the output unset on non-Windows
 * platforms, or when the key or any parseable subkey is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.Win32;

namespace PostSharp.MSBuild
{
    public class PostSharpDetectNativeFrameworkVersion : Task
    {
        [Output]
        public string NativeFrameworkVersion { get; private set; }

        /// <summary>
        /// Stays null until a lookup succeeds, so a failed run lets the next one try again.
        /// </summary>
        private static string cachedNativeFrameworkVersion;

        public override bool Execute()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (cachedNativeFrameworkVersion == null)
                {
                    RegistryKey nativeFrameworkKey =
                        Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\SKUs");

                    if (nativeFrameworkKey == null)
                        return false;

                    List<FrameworkName> installedFrameworks = new List<FrameworkName>();

                    foreach (string subKeyName in nativeFrameworkKey.GetSubKeyNames())
                    {
                        // Subkey names that FrameworkName can't parse are skipped silently.
                        try
                        {
                            FrameworkName name = new FrameworkName(subKeyName);
                            installedFrameworks.Add(name);
                        }
                        catch
                        {
                        }

                    }

                    if (installedFrameworks.Count == 0)
                        return false;

                    // Versions compare numerically: subkeys for 4.7.2 and 4.8 yield "v4.8".
                    var version = installedFrameworks.Select(x => x.Version).Max();
                    cachedNativeFrameworkVersion = "v" + version;
                }

                NativeFrameworkVersion = cachedNativeFrameworkVersion;

                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
