/*
 * Redirects an assembly name to the same-named DLL in the current .NET Core runtime directory when
 * the helper accepts it. The helper accepts it when the file exists, the public key tokens match
 * and the requested version is not higher. Matches and ResolveAssembly run the same lookup, so
 * ResolveAssembly must only be called for names that Matches accepted; otherwise it throws
 * AssertionFailedException.
 */
using System.Runtime.Versioning;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    internal class NetCoreAppRuntimeAssemblyBindingPolicy : IAssemblyBindingPolicy
    {
        private readonly FrameworkName frameworkName;

        public NetCoreAppRuntimeAssemblyBindingPolicy(FrameworkName frameworkName)
        {
            this.frameworkName = frameworkName;
        }

        public bool Matches(IAssemblyName assemblyName) => NetCoreAppRuntimeAssembliesHelper.TryGetRuntimeAssemblyLocation(
            assemblyName: assemblyName,
            assembly: out var _);

        public IAssemblyName ResolveAssembly(IAssemblyName oldAssemblyName)
        {
            var success = NetCoreAppRuntimeAssembliesHelper.TryGetRuntimeAssemblyLocation(
                assemblyName: oldAssemblyName,
                assembly: out var assemblyIdentity);

            if(!success) { throw new AssertionFailedException(); }

            return assemblyIdentity;
        }

        public string OldName { get; } = null;
    }
}
