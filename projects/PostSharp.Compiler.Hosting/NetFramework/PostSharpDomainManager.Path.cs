using System;
using System.IO;
using System.Reflection;

namespace PostSharp.Hosting
{
    // The search path of the domain, set by the pipe server's actuator from the request's /path arguments, and the
    // manager of a domain that no native host set up; the rest of the class is in the part file.
    public partial class PostSharpDomainManager
    {
        private string[] path = new string[0];

        /// <summary>
        /// The manager of a domain that the native host did not set up (its <c>CreateDomain</c> never ran): the domain
        /// gets the services and licence manager that the console host registers.
        /// </summary>
        private static PostSharpDomainManager CreateForDomain()
        {
            var manager = new PostSharpDomainManager();
            ConsoleProgram.InitializeHost();
            return manager;
        }

        private bool resolvesFromPath;

        /// <summary>
        /// Sets the directories from which the assemblies of this domain that the application base lacks are loaded.
        /// </summary>
        public void SetPath( string[] path )
        {
            this.path = path ?? new string[0];

            if ( !this.resolvesFromPath )
            {
                AppDomain.CurrentDomain.AssemblyResolve += this.OnAssemblyResolveFromPath;
                this.resolvesFromPath = true;
            }
        }

        private Assembly OnAssemblyResolveFromPath( object sender, ResolveEventArgs args )
        {
            string name = new AssemblyName( args.Name ).Name;

            foreach ( string directory in this.path )
            {
                foreach ( string extension in new[] { ".dll", ".exe" } )
                {
                    string file = Path.Combine( directory, name + extension );
                    if ( File.Exists( file ) )
                    {
                        return Assembly.LoadFrom( file );
                    }
                }
            }

            return null;
        }
    }
}
