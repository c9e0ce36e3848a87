using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.Collections;
using System.IO;

namespace PostSharp.Platform.Neutral
{
    /// <summary>
    /// Base implementation of the <see cref="IAssemblyFileLoadingService"/> that resolves assemblies
    /// for the current application domain and remembers the file from which each assembly was loaded.
    /// </summary>
    [Obfuscation( Exclude = true )]
    abstract class AssemblyFileLoadingService : IAssemblyFileLoadingService
    {
        /// <summary>
        /// Every module of each assembly loaded through LoadAndRegisterAssembly is added once;
        /// AddIfAbsent keeps duplicates out when an assembly is loaded again.
        /// </summary>
        private readonly Set<Module> modules = new Set<Module>();
        /// <summary>
        /// Keyed by module version id (MVID) and mapped to the file path. A later registration for
        /// the same MVID overwrites the earlier path.
        /// </summary>
        readonly Dictionary<Guid, string> assemblyLocations = new Dictionary<Guid, string>();
        readonly object assemblyResolveLock = new object();
        bool inAssemblyResolve;

        /// <exclude/>
        protected abstract Assembly LoadAssemblyImpl( IAssemblyIdentity assemblyName );

        protected AssemblyFileLoadingService()
        {
            // From construction on, this instance answers AssemblyResolve for the whole current
            // domain.
            AppDomain.CurrentDomain.AssemblyResolve += this.OnAssemblyResolve;
        }

        private Assembly OnAssemblyResolve( object sender, ResolveEventArgs args )
        {
            return this.OnAssemblyResolve( args.Name );
        }

        protected Assembly OnAssemblyResolve( string requestedAssemblyName )
        {
            lock (this.assemblyResolveLock)
            {
                // Loading can raise AssemblyResolve again on the same thread. The lock is
                // reentrant, so this flag is what stops recursion: the nested request gets null.
                // Other threads wait on the lock until the outer resolve ends.
                if (this.inAssemblyResolve)
                {
                    return null;
                }

                this.inAssemblyResolve = true;

                try
                {
                    using (AssemblyLoadHelper.Activity( "OnAssemblyResolve: " + requestedAssemblyName ))
                    {
                        // We were called before the default domain was initialized.
                        if (Domain.Default == null)
                        {
                            AssemblyLoadHelper.WriteLine( "Skipping because the default domain has not been initialized." );
                            return null;
                        }

                        IAssemblyName assemblyName =
                            AssemblyNameWrapper.GetWrapper( requestedAssemblyName, BindingContext.Inferred );

                        // An AssemblyResolve handler returns null rather than throwing, so the
                        // runtime reports its own load failure. The exception text goes only to
                        // the load log.
                        try
                        {
                            Assembly result = this.LoadAssemblyFromName( assemblyName );
                            AssemblyLoadHelper.WriteLine( "OnAssemblyResolve: returning {0}.", result?.ToString() ?? "null" );
                            return result;
                        }
                        catch (Exception e)
                        {
                            AssemblyLoadHelper.WriteLine( e.ToString() );
                            return null;
                        }
                    }
                }
                finally
                {
                    // Reset in finally so that an early return or exception cannot leave the guard
                    // set. If it stayed set, every later resolve would return null.
                    this.inAssemblyResolve = false;
                }
            }
        }

        /// <summary>
        /// Loads an assembly from its full or relative path.
        /// </summary>
        /// <param name="fileName">Assembly full or relative path.</param>
        /// <returns>Assembly instance.</returns>
        public Assembly LoadAssemblyFromFile( string fileName )
        {
            using (AssemblyLoadHelper.Activity(
                "AssemblyFileLoadingService.LoadAssemblyFromFile( \"{0}\" ).", fileName ))
            {
                IAssemblyIdentity assemblyBindingIdentity =
                    AssemblyIdentityReader.GetAssemblyBindingIdentity( fileName, BindingContext.Inferred );
                return this.LoadAndRegisterAssembly( assemblyBindingIdentity );
            }
        }

        /// <summary>
        /// Loads an assembly from its name representation.
        /// </summary>
        /// <param name="assemblyName">Assembly name.</param>
        /// <returns>
        /// Loaded assembly, or <b>null</b> if the specified <paramref name="assemblyName"/>
        /// could not be loaded.
        /// </returns>
        public Assembly LoadAssemblyFromName( IAssemblyName assemblyName )
        {
            using (AssemblyLoadHelper.Activity(
                "AssemblyFileLoadingService.LoadAssemblyFromName( \"{0}\" ).", assemblyName ))
            {
                // This public path treats an uninitialized default domain as an error, while the
                // resolve handler returns null for it.
                if (Domain.Default == null)
                {
                    throw new AssertionFailedException(
                        "Domain.DefaultDomain is not yet initialized.");
                }

                // Resolve the assembly name according to binding redirection policies.
                IAssemblyName mappedAssemblyName =
                    Domain.Default.RuntimeBindingContext.AssemblyMapper.ResolveAssembly( assemblyName );

                // Look in the loaded assemblies.
                RuntimeAssemblyLocator locator =
                    (RuntimeAssemblyLocator)Domain.Default.RuntimeBindingContext.AssemblyLocator;
                // An assembly already in the domain is returned without recording a location for
                // it.
                Assembly assembly = locator.FindAssemblyInAppDomain( mappedAssemblyName );

                if (assembly == null)
                {
                    // Locate the file.
                    IAssemblyIdentity assemblyBindingIdentity = locator.FindAssembly( mappedAssemblyName );

                    if (assemblyBindingIdentity == null)
                    {
                        throw new AssemblyLoadException(
                            string.Format( CultureInfo.InvariantCulture, "Cannot find an assembly named '{0}'.", mappedAssemblyName.GetFullName() ),
                            AssemblyLoadHelper.GetLog(),
                            AssemblyLoadHelper.LastExceptionReason,
                            mappedAssemblyName );
                    }

                    // Load the assembly.
                    try
                    {
                        assembly = this.LoadAndRegisterAssembly( assemblyBindingIdentity );
                    }
                    catch (BadImageFormatException e)
                    {
                        EarlyTrace.AssemblyBinder?.WriteLine( e.ToString() );
                        // A file that is not a valid image becomes warning PS0279 and a null
                        // result, as documented, rather than an exception.
                        CoreMessageSource.Instance.Write( null, SeverityType.Warning, "PS0279", e, assemblyBindingIdentity.Name );
                        return null;
                    }
                }

                return assembly;
            }
        }

        /// <summary>
        /// Gets the file location of a given assembly.
        /// </summary>
        /// <param name="assembly">Assembly.</param>
        /// <returns>The file location, or <b>null</b> if it is not known.</returns>
        public string GetAssemblyLocation( Assembly assembly )
        {
            // Only assemblies registered through this service or SetAssemblyLocation have an
            // entry. A null assembly throws.
            if (this.assemblyLocations.TryGetValue( assembly.ManifestModule.ModuleVersionId, out var location ))
            {
                return location;
            }
            else
            {
                return null;
            }
            
        }

        public void SetAssemblyLocation( Guid guid, string location )
        {
            this.assemblyLocations[guid] = location;
        }

        private Assembly LoadAndRegisterAssembly( IAssemblyIdentity assemblyBindingIdentity )
        {
            // Register the assembly MVID to the file so that we can find the file when the assembly is loaded.
            this.assemblyLocations[assemblyBindingIdentity.Guid] = assemblyBindingIdentity.Path;

            Assembly assembly = this.LoadAssemblyImpl( assemblyBindingIdentity );
            // Register all modules.
            foreach (Module module in assembly.GetModules())
            {
                this.modules.AddIfAbsent(module);
            }

            return assembly;
        }

        /// <summary>
        /// Sets the location of an assembly.
        /// </summary>
        /// <param name="assembly">Assembly identity.</param>
        public void SetAssemblyLocation( IAssemblyIdentity assembly )
        {
            this.assemblyLocations[assembly.Guid] = assembly.Path;
        }

        public void Dispose()
        {
        }
    }
}
