/*
 * Reports the highest .NET Framework version listed under the v4.0.30319 SKUs registry key, as "v"
 * followed by the version. The result is cached in a static field for the life of the process, so
 * the registry is read at most once after a success.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.Win32;
using System.Runtime.Versioning;

namespace PostSharp.MSBuild
{
    public class PostSharp30DetectNativeFrameworkVersion : Task
    {
        [Output]
        public string NativeFrameworkVersion { get; private set; }

        private static string cachedNativeFrameworkVersion;

        public override bool Execute()
        {
            if ( cachedNativeFrameworkVersion == null )
            {
                var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\SKUs");
                // Without the key the task fails without logging an error.
                if ( key == null ) return false;

                var versions = new List<FrameworkName>();

                foreach ( string skuName in key.GetSubKeyNames() )
                {
                    try
                    {
                        // Subkey names that do not parse as a FrameworkName are skipped.
                        FrameworkName framework = new FrameworkName(skuName);
                        versions.Add(framework);
                    }
                    catch
                    {
                       
                    }
                }
                if ( versions.Count == 0 ) return false;

                // The highest Version is taken across all parsed names, whatever their identifier
                // or profile. ".NETFramework,Version=v4.5.1" yields "v4.5.1".
                var maxVersion = versions.Select(x => x.Version).Max();
                cachedNativeFrameworkVersion = "v" + maxVersion;

            }

            this.NativeFrameworkVersion = cachedNativeFrameworkVersion;


            return true;
        }
    }
}
