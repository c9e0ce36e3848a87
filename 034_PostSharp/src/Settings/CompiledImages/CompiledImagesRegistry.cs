/*
 * Stores, in the user settings registry, which assemblies were compiled into images for each
 * version: under the "CompiledImages" key, each version is a subkey whose value names are assembly
 * names and whose DWORD values hold their options. Readers return empty results when a key is
 * absent, while adding a version first deletes it and then rewrites it whole.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Platform;
using PostSharp.Sdk.User;

namespace PostSharp.Settings.CompiledImages
{
    internal static class CompiledImagesRegistry
    {
        private const string compiledImagesRegistryKeyName = "CompiledImages";
        
        public static IList<string> GetCompiledImageVersions()
        {
            using (IRegistryKey registryKey = UserSettings.OpenRegistryKey(true, false, compiledImagesRegistryKeyName))
            {
                if (registryKey == null)
                {
                    // No "CompiledImages" key yet means no versions are recorded, so an empty
                    // array is returned rather than null.
                    return new string[0];
                }

                return registryKey.GetSubKeyNames();
            }
        }

        public static IList<CompiledAssembly> GetCompiledImageAssemblyNames(string version)
        {
            using (IRegistryKey versionRegistryKey =
                UserSettings.OpenRegistryKey(true, false, compiledImagesRegistryKeyName + @"\" + version))
            {
                if (versionRegistryKey == null)
                {
                    return new CompiledAssembly[0];
                }

                List<CompiledAssembly> assemblies = new List<CompiledAssembly>();
                
                foreach (string name in versionRegistryKey.GetValueNames())
                {
                    // A value that is missing reads as 0, so that assembly gets options 0; a
                    // stored 3 becomes (CompiledAssemblyOptions)3.
                    int rawValue = (int) versionRegistryKey.GetValue(name, 0);
                    assemblies.Add(CompiledAssembly.CreateFromName(name, (CompiledAssemblyOptions) rawValue));
                }

                return assemblies;
            }
        }

        public static void RemoveCompiledImageVersion(string version)
        {
            using (IRegistryKey registryKey = UserSettings.OpenRegistryKey(true, true, compiledImagesRegistryKeyName))
            {
                // The subkey is deleted only if it is listed among the existing subkeys.
                if (registryKey.GetSubKeyNames().Contains(version))
                {
                    registryKey.DeleteSubKey(version);
                }
            }
        }

        public static void AddCompiledImageVersion(string version, IEnumerable<CompiledAssembly> assemblies)
        {
            // Deleting the version first ensures that assemblies from an earlier list leave no
            // values behind.
            RemoveCompiledImageVersion(version);

            using (IRegistryKey versionRegistryKey =
                UserSettings.OpenRegistryKey(true, true, compiledImagesRegistryKeyName + @"\" + version))
            {
                // Remove old subkeys.
                foreach (string name in versionRegistryKey.GetSubKeyNames())
                {
                    // Nested subkeys are cleared because only values carry assembly data.
                    versionRegistryKey.DeleteSubKey(name);
                }

                foreach (CompiledAssembly assembly in assemblies)
                {
                    // The assembly name is the value name, so a duplicate name overwrites the
                    // earlier entry.
                    versionRegistryKey.SetDWordValue(assembly.Name, (int) assembly.Options);
                }
            }
        }
    }
}
