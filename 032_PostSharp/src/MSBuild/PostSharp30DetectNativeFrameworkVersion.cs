/*
 * Finds the highest framework version among the subkey names of a fixed registry key and outputs
 * it as a "v"-prefixed string. The result is kept in a static field, so the registry is read once
 * per process and reused by later task instances. Failures are not cached; they return false
 * without setting the output.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;

namespace PostSharp.MSBuild
{
    public class PostSharp30DetectNativeFrameworkVersion : Task
    {
        static string cachedNativeFrameworkVersion;

        [Output]
        public string NativeFrameworkVersion { get; private set; }

        public override bool Execute()
        {
            if ( cachedNativeFrameworkVersion == null )
            {
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\.NETFramework\v4.0.30319\SKUs");

                if ( key == null )
                {
                    return false;
                }

                List<FrameworkName> versions = new List<FrameworkName>();

                // Names that FrameworkName cannot parse are skipped. For example, parsable subkeys
                // with versions 4.5 and 4.7.2 yield "v4.7.2".
                foreach ( var item in key.GetSubKeyNames() )
                {
                    try
                    {
                        FrameworkName name = new FrameworkName( item );
                        versions.Add( name );
                    }
                    catch
                    {

                    }
                }

                if ( versions.Count == 0 )
                {
                    return false;
                }

                var maxVersion = versions.Select( x => x.Version ).Max();

                cachedNativeFrameworkVersion = "v" + maxVersion.ToString();
            }

            NativeFrameworkVersion = cachedNativeFrameworkVersion;

            return true;
        }
    }
}
