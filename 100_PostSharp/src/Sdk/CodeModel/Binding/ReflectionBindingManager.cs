/*
 * Maps a type, given either as an assembly-qualified name or as a runtime Type, to the assembly
 * that defines it in the target platform. Both ResolveAssembly overloads first check their own
 * cache, where a null entry records an earlier failure, and then defer to GetReferenceAssembly.
 * GetReferenceAssembly first tries Windows Runtime assemblies loaded in the domain, then asks each
 * registered repository in turn. If no repository claims the type, it falls back to the source
 * assembly name. Repositories are registered either as ready-made lazies or by path; path-based
 * ones are built by the shared static BindingMapManager on first use.
 */
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace PostSharp.Sdk.CodeModel.Binding
{

    public sealed class ReflectionBindingManager : IReflectionBindingManagerService
    {
        private readonly Domain domain;
        /// <summary>
        /// Keyed case-insensitively, so a path registered twice with different casing is added
        /// once. Values stay unbuilt until GetReferenceAssembly reads Value.
        /// </summary>
        private readonly Dictionary<string, Lazy<IReflectionBindingRepository>> lazyRepositories = new Dictionary<string, Lazy<IReflectionBindingRepository>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by the generic type definition for generic types. A null value means the type was
        /// found missing and was recorded under DontThrowException.
        /// </summary>
        private readonly Dictionary<Type, IAssemblyName> cachedReflectionToAssemblyNameMap = new Dictionary<Type, IAssemblyName>();
        /// <summary>
        /// Keyed by the exact assembly-qualified string. A null value marks an earlier failed
        /// resolution. The binding options are not part of the key.
        /// </summary>
        private readonly Dictionary<string, Tuple<IAssemblyName, string>> cachedAssemblyNames = new Dictionary<string, Tuple<IAssemblyName, string>>();
        private readonly Dictionary<Module, string> cachedModuleNames = new Dictionary<Module, string>();
        /// <summary>
        /// Static, so repositories built from the same path can be shared by every manager
        /// instance.
        /// </summary>
        private static readonly BindingMapManager bindingMapManager = new BindingMapManager();

        public ReflectionBindingManager( Domain domain )
        {
            this.domain = domain;
        }

        internal void RegisterLazyRepository( Lazy<IReflectionBindingRepository> repository )
        {
            // A fresh GUID key means every call adds a new entry, which can never collide with
            // path keys or with earlier lazies.
            this.lazyRepositories.Add( Guid.NewGuid().ToString(), repository );
        }

        internal void RegisterRepository( string path )
        {
            if ( !this.lazyRepositories.ContainsKey( path ) )
            {
                // The lambda captures path, so bindingMapManager.Get runs only when a lookup first
                // touches Value.
                this.lazyRepositories.Add( path, new Lazy<IReflectionBindingRepository>( () => bindingMapManager.Get( path ) ) );
            }
        }

        /// <summary>
        /// Resolves an assembly-qualified type name.
        /// </summary>
        /// <param name="assemblyQualifiedTypeName">Assembly-qualified type name.</param>
        /// <param name="assemblyName">Assembly name</param>
        /// <param name="typeName">Type name, without the assembly name.</param>
        /// <param name="bindingOptions">Binding options.</param>
        /// <returns><c>true</c> if the type could be resolved, otherwise <c>false</c>.</returns>
        public bool ResolveAssembly( string assemblyQualifiedTypeName, out IAssemblyName assemblyName, out string typeName, BindingOptions bindingOptions )
        {
            Tuple<IAssemblyName, string> previousBinding;

            // A cache hit returns the earlier outcome without splitting the name again. A recorded
            // failure throws unless DontThrowException is set.
            if ( this.cachedAssemblyNames.TryGetValue( assemblyQualifiedTypeName, out previousBinding ) )
            {
                if ( previousBinding == null )
                {
                    if ( (bindingOptions & BindingOptions.DontThrowException) == 0 )
                    {
                        throw new BindingException( string.Format( "The type {0} does not exist in the target platform.", assemblyQualifiedTypeName ) );
                    }
                    else
                    {
                        assemblyName = null;
                        typeName = null;
                        return false;
                    }
                }
                else
                {
                    assemblyName = previousBinding.Item1;
                    typeName = previousBinding.Item2;
                    return true;
                }
            }

            string targetAssemblyName;
            // Separates the assembly part from the type part; typeName receives the type part
            // through the out parameter.
            AssemblyNameHelper.SplitAssemblyQualifiedTypeName( assemblyQualifiedTypeName, out targetAssemblyName, out typeName );
            AssemblyNameWrapper sourceAssemblyName = AssemblyNameWrapper.GetWrapper( targetAssemblyName );

            // If this throws, nothing is cached, so a later call with the same name tries to
            // resolve it again.
            assemblyName = this.GetReferenceAssembly( sourceAssemblyName, typeName, bindingOptions );

            if ( assemblyName != null )
            {
                this.cachedAssemblyNames.Add( assemblyQualifiedTypeName, new Tuple<IAssemblyName, string>(assemblyName,typeName) );
                
                return true;
            }
            else
            {
                // A failure is cached only on the non-throwing path. A later call with throwing
                // options then throws at the cache check without resolving again.
                this.cachedAssemblyNames.Add( assemblyQualifiedTypeName, null );
                return false;
            }


        }

        public IAssemblyName ResolveAssembly( Type type, BindingOptions bindingOptions )
        {
            string moduleName;
            if ( !this.cachedModuleNames.TryGetValue( type.Module, out moduleName ) )
            {
                this.cachedModuleNames[type.Module] = moduleName = type.Module.Name;
            }


            // A closed generic such as List<int> becomes List<>, so all instantiations share one
            // cache entry. The lookup then uses the definition's FullName, which carries no type
            // arguments.
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
                type = type.GetGenericTypeDefinition();

            IAssemblyName referenceAssemblyName;
            if ( this.cachedReflectionToAssemblyNameMap.TryGetValue( type, out referenceAssemblyName ) )
            {
                // A cached null is returned as null when DontThrowException is set; otherwise it
                // throws.
                if ( referenceAssemblyName == null && (bindingOptions & BindingOptions.DontThrowException) == 0 )
                {
                    throw new BindingException( string.Format( "The type {0} does not exist in the target platform.", type.FullName ) );
                }

                return referenceAssemblyName;
            }

            AssemblyNameWrapper sourceAssemblyName = AssemblyNameWrapper.GetWrapper( type.Assembly );

            referenceAssemblyName = GetReferenceAssembly( sourceAssemblyName, type.FullName, bindingOptions );

            // The entry is added after a successful call, even a null one. A throwing call leaves
            // nothing cached.
            this.cachedReflectionToAssemblyNameMap.Add( type, referenceAssemblyName );
            return referenceAssemblyName;
        }

        public IAssemblyName GetReferenceAssembly( IAssemblyName assemblyName, string typeName, BindingOptions bindingOptions )
        {
            // Try to bind directly against a WinMD assembly.

            if ( assemblyName.Name.StartsWith( "Windows.", StringComparison.OrdinalIgnoreCase )
                && assemblyName.Version == WinMDVersion )
            {
                // Used only when the source name starts with "Windows." (any case) and its version
                // equals WinMDVersion. The first loaded Windows Runtime assembly whose name starts
                // with "Windows." and defines the type wins; otherwise the repository search below
                // runs.
                foreach ( AssemblyEnvelope assemblyEnvelope in this.domain.Assemblies )
                {
                    if ( ( assemblyEnvelope.ManifestModule.AssemblyManifest.Attributes & AssemblyAttributes.WindowsRuntime ) != 0
                         && assemblyEnvelope.Name.StartsWith( "Windows." ) )
                    {
                        TypeDefDeclaration type = assemblyEnvelope.GetTypeDefinition( typeName, bindingOptions );
                        if ( type != null )
                        {
                            return assemblyEnvelope;
                        }
                    }
                }
            }


            // Find the first component of typeName up to the nested indicator.
            typeName = typeName.EncodeArrity();
            // For nested types the outermost type decides the assembly. For example,
            // "Ns.Outer+Inner" is reduced to "Ns.Outer" after encoding.
            int firstPlus = typeName.IndexOf( '+' );
            if ( firstPlus >= 0 )
            {
                typeName = typeName.Substring( 0, firstPlus );
            }

            IAssemblyName targetAssemblyName = null;
            bool found = false;


            // The first repository to report success wins. Reading Value builds a lazy repository
            // on first use.
            foreach ( Lazy<IReflectionBindingRepository> lazyRepository in this.lazyRepositories.Values )
            {
                bool missingTypeInForwardedAssembly;

                if ( lazyRepository.Value.GetReferenceAssembly(
                    assemblyName,
                    typeName,
                    this.domain.AssemblyLocator.GetFrameworkAssemblies(),
                    out targetAssemblyName,
                    out missingTypeInForwardedAssembly ) )
                {
                    found = true;
                    break; // Found it.
                }
                else if ( !missingTypeInForwardedAssembly )
                {
                    // Continue, because another repository may have the type.
                    continue;
                }
                else if ( targetAssemblyName != null )
                {
                    // We found a type forwarder, but missingTypeInForwardedAssembly = true .
                    continue;
                }
                else if ( typeName.Contains( "System.ValueTuple" ) )
                {
                    // If the framework assemblies include one named System.ValueTuple, its real
                    // assembly is returned instead of an error. If not, control falls through to
                    // the error below.
                    LocatedAssembly valueTupleReference = this.domain.AssemblyLocator.GetFrameworkAssemblies()
                        .FindByName("System.ValueTuple").FirstOrDefault();
                    if (valueTupleReference != null)
                    {
                        return valueTupleReference.GetRealAssemblyOrThis();
                    }
                }


                // The reference assembly does not exist, so we report an error.
                if ( ( bindingOptions & BindingOptions.DontThrowException ) == 0 )
                {
                    throw new BindingException(
                        string.Format( "The type '{0}' does not exist in the target platform.",
                                       typeName ) );
                }
                else
                {
                    return null;
                }
            }

            // Reached when every repository continued, or when none are registered. With zero
            // repositories, every type binds to its own source assembly.
            if ( !found )
            {
                targetAssemblyName = assemblyName;
            }

            return targetAssemblyName;

        }

        /// <summary>
        /// Compared with == in GetReferenceAssembly, which uses Version's value equality rather
        /// than reference equality.
        /// </summary>
        private static Version WinMDVersion = new Version( 255, 255, 255, 255 );

        /// <summary>
        /// A null type gives null. Otherwise the type is resolved with default options and its full
        /// assembly name is returned.
        /// </summary>
        string IReflectionBindingManagerService.ResolveAssembly( Type type )
        {
            if ( type == null )
                return null;
            else
                return this.ResolveAssembly( type, BindingOptions.Default ).GetFullName();

        }

    }
}
