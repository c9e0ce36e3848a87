using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PostSharp.Reflection;

namespace PostSharp.Sdk.CodeModel.Binding
{
    /// <summary>
    /// What a binding context binds with: the assembly binding policies, then the framework's assemblies (the
    /// implementation assemblies and their facades), by which a referenced name of the same name and public key token
    /// is unified to the framework's version.
    /// </summary>
    public class BindingContextConfiguration
    {
        private readonly Dictionary<string, IAssemblyName> frameworkAssemblies = new Dictionary<string, IAssemblyName>( StringComparer.OrdinalIgnoreCase );

        public BindingContextConfiguration( BindingContext bindingContext )
        {
            this.BindingContext = bindingContext;
        }

        public BindingContext BindingContext { get; }

        /// <summary>
        /// Gets the binding policies, evaluated in order before the framework's assemblies.
        /// </summary>
        public List<IAssemblyBindingPolicy> Policies { get; } = new List<IAssemblyBindingPolicy>();

        /// <summary>
        /// Gets the directories of the framework's assemblies, probed in order.
        /// </summary>
        public List<string> FrameworkDirectories { get; } = new List<string>();

        /// <summary>
        /// Gets the framework's assembly of a name (the first file of that name in the framework's directories), or <c>null</c>.
        /// </summary>
        public IAssemblyName GetFrameworkAssembly( string name )
        {
            lock ( this.frameworkAssemblies )
            {
                if ( !this.frameworkAssemblies.TryGetValue( name, out IAssemblyName assemblyName ) )
                {
                    foreach ( string directory in this.FrameworkDirectories )
                    {
                        string file = Path.Combine( directory, name + ".dll" );
                        if ( !File.Exists( file ) )
                            continue;

                        try
                        {
                            assemblyName = AssemblyNameWrapper.GetWrapper( AssemblyName.GetAssemblyName( file ), this.BindingContext, false );
                            break;
                        }
                        catch ( BadImageFormatException )
                        {
                        }
                    }

                    this.frameworkAssemblies.Add( name, assemblyName );
                }

                return assemblyName;
            }
        }

        /// <summary>
        /// Gets the configuration of the running framework: its directory and its <c>Facades</c>.
        /// </summary>
        public static BindingContextConfiguration CreateForFramework( BindingContext bindingContext )
        {
            BindingContextConfiguration configuration = new BindingContextConfiguration( bindingContext );
            string frameworkDirectory = Path.GetDirectoryName( typeof(object).Assembly.Location );
            if ( !string.IsNullOrEmpty( frameworkDirectory ) )
            {
                configuration.FrameworkDirectories.Add( frameworkDirectory );
                configuration.FrameworkDirectories.Add( Path.Combine( frameworkDirectory, "Facades" ) );
            }

            return configuration;
        }
    }
}
