/*
 * Declares a system service that reports whether an assembly cache is available, finds an
 * assembly's file path in it from a parsed or string name, and applies binding policy to an
 * assembly name.
 */
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Platform
{
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    internal interface IAssemblyCacheService : ISystemService
    {
        bool IsAssemblyCacheSupported { get; }

        string FindAssemblyInCache( IAssemblyName assemblyName );

        string FindAssemblyInCache( string assemblyName );

        IAssemblyName EvaluateBindingPolicy(IAssemblyName assemblyName);
    }
}
