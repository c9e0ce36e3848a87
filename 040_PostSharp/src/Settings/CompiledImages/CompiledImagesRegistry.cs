/*
 * Keeps, per version string, a list of compiled assemblies and their option flags in the
 * user-settings registry under the "CompiledImages" key. Each version is a subkey, and each
 * assembly is a DWORD value named after the assembly that holds its options. The reading methods
 * return empty arrays when no key is returned. AddCompiledImageVersion first removes the version,
 * then rewrites it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.CompiledImages
{
    static class CompiledImagesRegistry
    {
        private const string compiledImagesRegistryKeyName = "CompiledImages";
        public static IList<string> GetCompiledImageVersions()
        {

            // Subkey names are the version strings, so no key means no versions were recorded.
            using (IRegistryKey key = UserSettings.OpenRegistryKey( true, false, compiledImagesRegistryKeyName ))
            {
                if (key == null)
                {
                    return Array.Empty<string>();
                }

                return key.GetSubKeyNames();
            }
        }

        public static IList<CompiledAssembly> GetCompiledImageAssemblyNames(string version)
        {
              using (IRegistryKey key = UserSettings.OpenRegistryKey( true, false, compiledImagesRegistryKeyName + "\\" + version ))
            {
                if (key == null)
                {
                    return Array.Empty<CompiledAssembly>();
                }

                List<CompiledAssembly> compiledAssemblies = new List<CompiledAssembly>();
                var valueNames = key.GetValueNames();
                foreach ( string valueName in valueNames )
                {
                    // The value read defaults to 0 and is unboxed as int, matching how
                    // SetDWordValue below stores the options.
                    int options = (int) key.GetValue(valueName, 0);
                    compiledAssemblies.Add(CompiledAssembly.CreateFromName(valueName, (CompiledAssemblyOptions) options));
                }

                return compiledAssemblies;
            }
        }
       
        public static void RemoveCompiledImageVersion(String version)
        {
            
            using (IRegistryKey key = UserSettings.OpenRegistryKey(true, true, compiledImagesRegistryKeyName))
            {
                                
                string[] subKeyNames = key.GetSubKeyNames();
                // An unknown version is skipped, so removing a version twice is harmless.
                if (subKeyNames.Contains(version))
                {
                    key.DeleteSubKey(version);                  
                }
            }
        }

        public static void AddCompiledImageVersion(String version, IEnumerable<CompiledAssembly> assemblies)
        {
            // Removing the version first means assemblies from an earlier call cannot survive
            // alongside the new list.
            RemoveCompiledImageVersion(version);

            using (IRegistryKey key = UserSettings.OpenRegistryKey(true, true, compiledImagesRegistryKeyName + "\\" + version))
            {
                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    key.DeleteSubKey(subKeyName);
                }

                foreach ( CompiledAssembly assembly in assemblies )
                {
                    // The assembly name becomes the value name, which
                    // GetCompiledImageAssemblyNames passes back to
                    // CompiledAssembly.CreateFromName.
                    key.SetDWordValue(assembly.Name, (int)assembly.Options);
                }
            }
        }
    }
}
