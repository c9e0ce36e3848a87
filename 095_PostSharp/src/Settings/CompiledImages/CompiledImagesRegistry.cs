/*
 * Keeps compiled-image records under the CompiledImages registry key opened through UserSettings,
 * with one subkey per version whose value names are assembly names and whose DWORD values hold
 * each assembly's options. Adding a version first deletes its subkey and then rewrites every
 * entry, so a version's list is replaced rather than merged. Both readers return an empty list
 * when the key they need is absent.
 */
#pragma warning disable 1591

using PostSharp.Platform;
using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.User;
namespace PostSharp.Settings.CompiledImages
{
    internal static class CompiledImagesRegistry
    {
        private const string compiledImagesRegistryKeyName = "CompiledImages";
        public static IList<string> GetCompiledImageVersions()
        {
            using (var compiledImagesKey = UserSettings.OpenRegistryKey(true, false, compiledImagesRegistryKeyName))
            {
                if (compiledImagesKey == null)
                    return new string[0];

                // Each subkey name is a version string, the same string the other methods take as
                // their version argument.
                return compiledImagesKey.GetSubKeyNames();
            }
        }


        public static IList<CompiledAssembly> GetCompiledImageAssemblyNames(string version)
        {
            using (var versionKey = UserSettings.OpenRegistryKey(true, false, compiledImagesRegistryKeyName + @"\" + version))
            {
                if (versionKey == null)
                    return new CompiledAssembly[0];

                var names = new List<CompiledAssembly>();
                foreach (var name in versionKey.GetValueNames())
                {
                    // A missing value reads as 0; the stored DWORD is unboxed as int and cast back
                    // to the flags that AddCompiledImageVersion wrote.
                    var options = (CompiledAssemblyOptions)(int)versionKey.GetValue(name, 0);
                    names.Add(CompiledAssembly.CreateFromName(name,options));
                }

                return names;
            }
        }

        public static void RemoveCompiledImageVersion(string version)
        {
            using (var compiledImagesKey = UserSettings.OpenRegistryKey(true, true, compiledImagesRegistryKeyName))
            {
                // Checking first keeps DeleteSubKey from throwing for a version that was never
                // added.
                if (compiledImagesKey.GetSubKeyNames().Contains(version))
                {
                    compiledImagesKey.DeleteSubKey(version);
                }
            }
        }

        public static void AddCompiledImageVersion(string version, IEnumerable<CompiledAssembly> assemblies)
        {
            // Without this, assembly names from an earlier list for the same version would stay
            // beside the new ones.
            RemoveCompiledImageVersion(version);

            using (var versionKey = UserSettings.OpenRegistryKey(true, true, compiledImagesRegistryKeyName + @"\" + version))
            {
                foreach (var name in versionKey.GetSubKeyNames())
                {
                    versionKey.DeleteSubKey(name);
                }

                foreach (var assembly in assemblies)
                {
                    versionKey.SetDWordValue(assembly.Name, (int)assembly.Options);
                }
            }
        }
    }
}
