using System.Collections.Generic;
using PostSharp.Reflection;
using PostSharp.Sdk.Collections;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// Resolves an assembly name to the one that its binding context binds: the first binding policy that matches it,
    /// else the framework's assembly of the same name and public key token (facades, <c>netstandard</c>,
    /// <c>System.Runtime</c>), else the name itself. Resolutions are kept.
    /// </summary>
    public class AssemblyMapper
    {
        private readonly Dictionary<IAssemblyName, IAssemblyName> cache = new Dictionary<IAssemblyName, IAssemblyName>( AssemblyComparer.GetInstance() );

        public AssemblyMapper( BindingContextConfiguration configuration )
        {
            this.Configuration = configuration;
        }

        public BindingContextConfiguration Configuration { get; }

        /// <summary>
        /// Gets the name that <paramref name="assemblyName"/> binds to, in the context of the configuration.
        /// </summary>
        public IAssemblyName ResolveAssembly( IAssemblyName assemblyName )
        {
            lock ( this.cache )
            {
                if ( !this.cache.TryGetValue( assemblyName, out IAssemblyName resolved ) )
                {
                    resolved = this.EvaluatePolicyCore( assemblyName ) ?? assemblyName;
                    if ( !AssemblyComparer.GetInstance().Equals( resolved, assemblyName ) )
                    {
                        AssemblyLoadHelper.WriteLine( "Assembly '{0}' is bound to '{1}'.", assemblyName.GetFullName(), resolved.GetFullName() );
                    }

                    this.cache[assemblyName] = resolved;
                }

                return resolved;
            }
        }

        /// <summary>
        /// Evaluates the policies for a name; gives <c>null</c> when none applies.
        /// </summary>
        protected virtual IAssemblyName EvaluatePolicyCore( IAssemblyName assemblyName )
        {
            foreach ( IAssemblyBindingPolicy policy in this.Configuration.Policies )
            {
                if ( policy.Matches( assemblyName ) )
                    return policy.ResolveAssembly( assemblyName );
            }

            IAssemblyName frameworkAssembly = this.Configuration.GetFrameworkAssembly( assemblyName.Name );
            if ( frameworkAssembly != null && CompareExtensions.CompareBytes( assemblyName.GetPublicKeyToken(), frameworkAssembly.GetPublicKeyToken() ) )
                return frameworkAssembly;

            return null;
        }
    }
}
