using System;
using System.Collections.Generic;
using System.Linq;
using PostSharp.Platform;

using PostSharp.Sdk;
using PostSharp.Sdk.User;
using PostSharp.Patterns.Model;



namespace PostSharp.HQ.CompiledImages
{
    /// <summary>
    /// Provides access to the Windows Registry of the compiled images.
    /// </summary>
    static class CompiledImagesRegistry
    {
        const string compiledImagesRegistryKeyName = "CompiledImages";

        /// <summary>
        /// Gets the list of registered versions of compiled images.
        /// </summary>
        /// <returns>List of version names.</returns>
        public static IList<string> GetCompiledImageVersions()
        {
            IRegistryKey key = UserSettings.OpenRegistryKey(true, false, compiledImagesRegistryKeyName);
            if (key == null)
                return new string[0];

            using (key)
            {
               return key.GetSubKeyNames();
            }
        }


        /// <summary>
        /// Gets the list of compiled images of a specified version.
        /// </summary>
        /// <param name="version">Image version.</param>
        /// <returns>List of compiled images.</returns>
        public static IList<CompiledAssembly> GetCompiledImageAssemblyNames(string version)
        {
            IRegistryKey key = UserSettings.OpenRegistryKey(true, false, compiledImagesRegistryKeyName + "\\" + version);
            if (key == null)
                return new CompiledAssembly[0];

            using (key)
            {
                List<CompiledAssembly> result = new List<CompiledAssembly>();
                
                foreach (string name in key.GetValueNames())
                {
                    int options = (int) key.GetValue(name, 0);
                    result.Add(CompiledAssembly.CreateFromName(name, (CompiledAssemblyOptions)options));
                }

                return result;
            }
        }

        /// <summary>
        /// Remove a compiled image version in the registry.
        /// </summary>
        /// <param name="version">Version to remove.</param>
        public static void RemoveCompiledImageVersion(string version)
        {
            using (IRegistryKey key = UserSettings.OpenRegistryKey( true, true, compiledImagesRegistryKeyName))
            {
                if (key.GetSubKeyNames().Contains(version))
                    key.DeleteSubKey(version);
            }
        }

        /// <summary>
        /// Add a compiled image version in the registry.
        /// </summary>
        /// <param name="version">Version of the compiled images.</param>
        /// <param name="assemblies">List of assemblies.</param>
        public static void AddCompiledImageVersion(string version, IEnumerable<CompiledAssembly> assemblies)
        {
            using (IRegistryKey key = UserSettings.OpenRegistryKey(true, true, compiledImagesRegistryKeyName + "\\" + version))
            {
                foreach (var assemblyName in key.GetValueNames())
                    key.DeleteValue(assemblyName, false);

                foreach (CompiledAssembly assembly in assemblies)
                    key.SetDWordValue(assembly.Name, (int) assembly.Options);
            }
        }
    }
}
