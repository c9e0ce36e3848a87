/*
 * Reports that no assembly cache is available: both lookups return null, and the binding policy
 * hands back the requested name unchanged.
 */
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Platform.Neutral
{
    [Obfuscation( Exclude = true, ApplyToMembers = true )]
    class DefaultAssemblyCacheService : IAssemblyCacheService
    {
        public string FindAssemblyInCache( IAssemblyName assemblyName )
        {
            return null;
        }

        public string FindAssemblyInCache( string assemblyName )
        {
            return null;
        }

        public bool IsAssemblyCacheSupported => false;

        /// <summary>
        /// No redirection is applied, so the caller binds to exactly the name it asked for.
        /// </summary>
        public IAssemblyName EvaluateBindingPolicy( IAssemblyName assemblyName )
        {
            return assemblyName;
        }
    }
}
