using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.Hosting
{
    // The files of the assemblies that the native file-loading service loads by name (103's
    // NativeNetFrameworkAssemblyFileLoadingService calls SetAssemblyLocation before Assembly.Load).
    public partial class PostSharpDomainManager
    {
        private readonly Dictionary<string, string> assemblyLocations = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );

        /// <summary>
        /// Records the file of an assembly about to be loaded by name: the native host finds it through
        /// <see cref="IPostSharpDomainManager.FindAssembly"/> (the current project's locator), and a domain without the
        /// native host through this manager's <see cref="AppDomain.AssemblyResolve"/> handler.
        /// </summary>
        internal void SetAssemblyLocation( IAssemblyIdentity assembly )
        {
            lock ( this.assemblyLocations )
            {
                this.assemblyLocations[assembly.Name] = assembly.Path;

                if ( !this.resolvesFromLocations )
                {
                    AppDomain.CurrentDomain.AssemblyResolve += this.OnAssemblyResolveFromLocations;
                    this.resolvesFromLocations = true;
                }
            }

            ((Project) PostSharpEnvironment.CurrentProject)?.Domain?.AssemblyLocator.SetAssemblyLocation( assembly, assembly.Path );
        }

        private bool resolvesFromLocations;

        private Assembly OnAssemblyResolveFromLocations( object sender, ResolveEventArgs args )
        {
            string location;
            lock ( this.assemblyLocations )
            {
                if ( !this.assemblyLocations.TryGetValue( new AssemblyName( args.Name ).Name, out location ) )
                {
                    return null;
                }
            }

            return File.Exists( location ) ? Assembly.LoadFrom( location ) : null;
        }
    }
}
