using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using PostSharp.Collections;
using PostSharp.Extensibility;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    internal static class NetCoreAppRuntimeAssembliesHelper
    {
        private static readonly string runtimeDirectory = RuntimeEnvironment.GetRuntimeDirectory();
        private static readonly Dictionary<(string RuntimeDirectory, string AssemblyName), IAssemblyIdentity> runtimeAssembliesCache =
            new Dictionary<(string RuntimeDirectory, string AssemblyName), IAssemblyIdentity>();

        /// <summary>
        /// Attempts to resolve the <paramref name="assemblyName"/> to an assembly from the currently used .NET Core installation.
        /// </summary>
        /// <param name="assemblyName">The requested assembly name.</param>
        /// <param name="assembly">Local assembly that in the application is used instead of <paramref name="assemblyName"/>, or <see langword="null"/> if unsuccessful.</param>
        /// <returns>
        /// <see langword="true"/> if a .NET Core runtime assembly with the given name was found, <para/>
        /// <see langword="false"/> otherwise.
        /// </returns>
        public static bool TryGetRuntimeAssemblyLocation(IAssemblyName assemblyName, out IAssemblyIdentity assembly)
            => TryGetRuntimeAssemblyLocation(
                runtimeDirectory: runtimeDirectory,
                assemblyName: assemblyName,
                assembly: out assembly);

        /// <summary>
        /// Attempts to resolve the <paramref name="assemblyName"/> to an assembly from the currently used .NET Core installation.
        /// </summary>
        /// <param name="runtimeDirectory">The directory in which the .NET Core runtime is installed.</param>
        /// <param name="assemblyName">The requested assembly name.</param>
        /// <param name="assembly">Local assembly that in the application is used instead of <paramref name="assemblyName"/>, or <see langword="null"/> if unsuccessful.</param>
        /// <returns>
        /// <see langword="true"/> if a .NET Core runtime assembly with the given name was found, <para/>
        /// <see langword="false"/> otherwise.
        /// </returns>
        public static bool TryGetRuntimeAssemblyLocation(
            string runtimeDirectory,
            IAssemblyName assemblyName,
            out IAssemblyIdentity assembly)
        {
            if(!runtimeAssembliesCache.TryGetValue((runtimeDirectory, assemblyName.Name), out var resolvedAssembly))
            {
                var assemblyFile = Path.Combine(runtimeDirectory, assemblyName.Name + ".dll");

                if (File.Exists(assemblyFile))
                {
                    resolvedAssembly = AssemblyIdentityReader.GetAssemblyBindingIdentity(assemblyFile, BindingContext.Native); 
                }

                // We cache assemblies along with assemblies that are actually found in the directory as well as assemblies that aren't found.
                runtimeAssembliesCache.Add((runtimeDirectory, assemblyName.Name), resolvedAssembly);
            }

            if(resolvedAssembly != null)
            {
                var publicKeyTokenBytes = assemblyName.GetPublicKeyToken();
                var runtimePublicKeyToken = resolvedAssembly.GetPublicKeyToken();

                // This assembly is available in the current runtime.
                if (!publicKeyTokenBytes.CompareBytes(runtimePublicKeyToken))
                {
                    EarlyTrace.AssemblyBinder?.WriteLine("{0} is not a system assembly: public key token mismatch.", assemblyName);
                }
                else if (assemblyName.Version != null &&
                         assemblyName.Version > resolvedAssembly.Version)
                {
                    EarlyTrace.AssemblyBinder?.WriteLine("{0} is not a system assembly: version greater than {1}.", assemblyName,
                        resolvedAssembly.Version);
                }
                else
                {
                    EarlyTrace.AssemblyBinder?.WriteLine("{0} is replaced by the system assembly {1}.", assemblyName,
                        resolvedAssembly);

                    assembly = resolvedAssembly;

                    return true;
                }
            }

            assembly = null;
            return false;
        }
    }
}
