using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Finds the file of an assembly by name: first the locations set explicitly (and the assemblies already read), then
    /// the handlers of <see cref="LocatingAssembly"/>, then the search directories, the directories of the assemblies
    /// already read, and the directory of the running framework.
    /// </summary>
    public partial class AssemblyLocator
    {
        private static readonly string[] extensions = { ".dll", ".exe", ".winmd" };

        private readonly Dictionary<string, string> locations = new Dictionary<string, string>( StringComparer.OrdinalIgnoreCase );
        private readonly List<string> directories = new List<string>();

        internal AssemblyLocator( Domain domain )
        {
            this.Domain = domain;
        }

        public Domain Domain { get; }

        /// <summary>
        /// Gets or sets the options that the domain reads the located assemblies with.
        /// </summary>
        public LoadAssemblyOptions DefaultOptions { get; set; }

        /// <summary>
        /// Raised when an assembly is not found at a known location; a handler may set the location.
        /// </summary>
        public event EventHandler<AssemblyLocateEventArgs> LocatingAssembly;

        /// <summary>
        /// Gets the search directories.
        /// </summary>
        public IReadOnlyList<string> Directories => this.directories;

        public void AddDirectory( string directory )
        {
            string fullPath = Path.GetFullPath( directory );
            if ( !this.directories.Contains( fullPath, StringComparer.OrdinalIgnoreCase ) )
                this.directories.Add( fullPath );
        }

        public void AddDirectories( IEnumerable<string> directories )
        {
            foreach ( string directory in directories )
                this.AddDirectory( directory );
        }

        /// <summary>
        /// Sets the file of an assembly.
        /// </summary>
        public void SetAssemblyLocation( IAssemblyName assemblyName, string fileName )
        {
            if ( fileName != null )
                this.locations[assemblyName.Name] = fileName;
        }

        /// <summary>
        /// Finds the file of an assembly. The file found has the requested name; its version is the one of the file.
        /// </summary>
        public bool FindAssembly( IAssemblyName assemblyName, out string path )
        {
            if ( this.locations.TryGetValue( assemblyName.Name, out path ) && File.Exists( path ) )
                return true;

            EventHandler<AssemblyLocateEventArgs> handler = this.LocatingAssembly;
            if ( handler != null )
            {
                AssemblyLocateEventArgs args = new AssemblyLocateEventArgs( assemblyName );
                handler( this, args );
                if ( args.AssemblyLocation != null && File.Exists( args.AssemblyLocation ) )
                {
                    path = args.AssemblyLocation;
                    this.locations[assemblyName.Name] = path;
                    return true;
                }
            }

            IEnumerable<string> probed = this.directories.Concat( this.GetDirectoriesOfLoadedAssemblies() ).Concat( GetFrameworkDirectories() );
            foreach ( string directory in probed )
            {
                foreach ( string extension in extensions )
                {
                    string candidate = Path.Combine( directory, assemblyName.Name + extension );
                    if ( File.Exists( candidate ) )
                    {
                        path = candidate;
                        this.locations[assemblyName.Name] = path;
                        return true;
                    }
                }
            }

            path = null;
            return false;
        }

        /// <summary>
        /// Gets an assembly of the running process by name (a name with a version asks for at least that version).
        /// </summary>
        public Assembly FindAssemblyInAppDomain( IAssemblyName requestedAssemblyName )
            => AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault( a => string.Equals( a.GetName().Name, requestedAssemblyName.Name, StringComparison.OrdinalIgnoreCase ) &&
                                              (requestedAssemblyName.Version == null || a.GetName().Version >= requestedAssemblyName.Version) );

        // The directories of the assemblies read in the domain (an assembly's references usually stand beside it).
        private IEnumerable<string> GetDirectoriesOfLoadedAssemblies()
            => this.Domain.Assemblies.Select( a => a.Location == null ? null : Path.GetDirectoryName( a.Location ) )
                   .Where( d => !string.IsNullOrEmpty( d ) )
                   .Distinct( StringComparer.OrdinalIgnoreCase )
                   .ToList();

        // The directory of the running core library and its facades.
        private static IEnumerable<string> GetFrameworkDirectories()
        {
            string frameworkDirectory = Path.GetDirectoryName( typeof(object).Assembly.Location );
            if ( string.IsNullOrEmpty( frameworkDirectory ) )
                yield break;

            yield return frameworkDirectory;

            string facades = Path.Combine( frameworkDirectory, "Facades" );
            if ( Directory.Exists( facades ) )
                yield return facades;
        }
    }
}
