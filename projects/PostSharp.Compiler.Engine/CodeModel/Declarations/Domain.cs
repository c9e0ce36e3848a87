using System;
using System.IO;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// A set of assemblies read into the code model, with the locator that finds the files of referenced assemblies.
    /// </summary>
    public sealed partial class Domain : Element, IDisposable
    {
        private static Domain defaultDomain;

        public Domain() : this( ReflectionLoadOptions.None )
        {
        }

        public Domain( ReflectionLoadOptions reflectionLoadOptions )
        {
            this.ReflectionLoadOptions = reflectionLoadOptions;
            this.Assemblies = new AssemblyEnvelopeCollection( this, "assemblies" );
            this.AssemblyLocator = new AssemblyLocator( this );
            this.AssemblyMapper = new AssemblyMapper( BindingContextConfiguration.CreateForFramework( this.BindingContext ) );
            if ( defaultDomain == null )
                defaultDomain = this;
        }

        /// <summary>
        /// Gets the first domain created in the process.
        /// </summary>
        public static Domain Default => defaultDomain;

        public ReflectionLoadOptions ReflectionLoadOptions { get; }

        /// <summary>
        /// Gets the assemblies loaded in the domain.
        /// </summary>
        public AssemblyEnvelopeCollection Assemblies { get; }

        /// <summary>
        /// Gets the locator that finds assembly files by name.
        /// </summary>
        public AssemblyLocator AssemblyLocator { get; }

        /// <summary>
        /// Gets the context in which the domain binds the names of assemblies: the reference assemblies of the program.
        /// </summary>
        public BindingContext BindingContext => BindingContext.Reference;

        /// <summary>
        /// Gets the mapper that resolves a referenced assembly name to the one the domain binds (facades, <c>netstandard</c>
        /// and <c>System.Runtime</c> to the framework's assemblies) before the locator looks for its file.
        /// </summary>
        public AssemblyMapper AssemblyMapper { get; }

        internal DomainCache Cache { get; } = new DomainCache();

        internal StringFactory StringFactory { get; } = new StringFactory();

        internal override Domain GetDomain() => this;

        /// <summary>
        /// Reads an assembly file into the domain (or gives the assembly already read from that file).
        /// </summary>
        public AssemblyEnvelope LoadAssembly( string fileName, LoadAssemblyOptions options = LoadAssemblyOptions.None )
        {
            string fullPath = Path.GetFullPath( fileName );
            foreach ( AssemblyEnvelope loaded in this.Assemblies )
            {
                if ( string.Equals( loaded.Location, fullPath, StringComparison.OrdinalIgnoreCase ) )
                    return loaded;
            }

            ModuleDeclaration module = ModuleReader.ReadModule( this, fullPath );
            return this.CreateAssemblyEnvelope( module, fullPath, options );
        }

        /// <summary>
        /// Wraps a module (the manifest module) into an assembly of the domain.
        /// </summary>
        public AssemblyEnvelope CreateAssemblyEnvelope( ModuleDeclaration manifestModule ) => this.CreateAssemblyEnvelope( manifestModule, manifestModule.FileName, LoadAssemblyOptions.None );

        private AssemblyEnvelope CreateAssemblyEnvelope( ModuleDeclaration manifestModule, string location, LoadAssemblyOptions options )
        {
            AssemblyEnvelope assembly = new AssemblyEnvelope { Location = location, ManifestModule = manifestModule, LoadOptions = options };
            assembly.SetDomain( this );
            assembly.Modules.Add( manifestModule );
            this.Assemblies.Add( assembly );
            this.AssemblyLocator.SetAssemblyLocation( assembly, location );
            return assembly;
        }

        /// <summary>
        /// Gets an assembly of the domain by name, locating and reading its file when it is not loaded yet.
        /// </summary>
        public AssemblyEnvelope GetAssembly( IAssemblyName assemblyName, BindingOptions bindingOptions = BindingOptions.Default,
                                             LoadAssemblyOptions loadOptions = LoadAssemblyOptions.None )
        {
            assemblyName = this.AssemblyMapper.ResolveAssembly( assemblyName );

            AssemblyEnvelope loaded = this.FindAssembly( assemblyName );
            if ( loaded != null || (bindingOptions & BindingOptions.OnlyExisting) != 0 )
                return loaded;

            if ( this.AssemblyLocator.FindAssembly( assemblyName, out string path ) )
                return this.LoadAssembly( path, loadOptions );

            if ( (bindingOptions & BindingOptions.DontThrowException) != 0 )
                return null;

            throw new AssemblyLoadException( string.Format( "Cannot find the assembly '{0}'.", assemblyName.FullName ?? assemblyName.Name ), null,
                                             AssemblyMatchResult.None, assemblyName );
        }

        /// <summary>
        /// Gets a loaded assembly by name (the name matches, and the version when the request gives one), or <c>null</c>.
        /// </summary>
        public AssemblyEnvelope FindAssembly( IAssemblyName assemblyName )
        {
            foreach ( AssemblyEnvelope assembly in this.Assemblies.GetByName( assemblyName.Name ) )
            {
                if ( assemblyName.Version == null || assembly.Version == null || assembly.Version >= assemblyName.Version )
                    return assembly;
            }

            return null;
        }

        /// <summary>
        /// Gets the definition of a reflection type in the assemblies of the domain, loading its assembly when needed.
        /// </summary>
        public TypeDefDeclaration FindTypeDefinition( Type type, BindingOptions bindingOptions = BindingOptions.Default )
        {
            if ( type.IsGenericType && !type.IsGenericTypeDefinition )
                type = type.GetGenericTypeDefinition();

            AssemblyEnvelope assembly = this.GetAssembly( AssemblyNameWrapper.GetWrapper( type.Assembly.GetName() ), bindingOptions );
            return assembly?.GetTypeDefinition( type.FullName, bindingOptions );
        }

        public void Dispose()
        {
            foreach ( AssemblyEnvelope assembly in this.Assemblies )
            {
                foreach ( ModuleDeclaration module in assembly.Modules )
                    module.ModuleReader?.Dispose();
            }

            this.Assemblies.Clear();
            if ( defaultDomain == this )
                defaultDomain = null;
        }
    }
}
