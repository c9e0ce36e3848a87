using System;
using System.Linq;
using System.Reflection;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// An assembly loaded in a <see cref="Domain"/>: its modules, the first of which holds the manifest.
    /// </summary>
    public sealed partial class AssemblyEnvelope : Element, IAssembly, PostSharp.Sdk.Collections.INamed
    {
        private Domain domain;
        private Assembly systemAssembly;

        internal AssemblyEnvelope()
        {
            this.Modules = new ModuleDeclarationCollection( this, "modules" );
        }

        /// <summary>
        /// Gets the modules of the assembly.
        /// </summary>
        public ModuleDeclarationCollection Modules { get; }

        /// <summary>
        /// Gets the module that holds the assembly manifest.
        /// </summary>
        public ModuleDeclaration ManifestModule { get; internal set; }

        /// <summary>
        /// Gets the path of the file the assembly was read from.
        /// </summary>
        public string Location { get; internal set; }

        /// <summary>
        /// Gets the options the assembly was loaded with.
        /// </summary>
        public LoadAssemblyOptions LoadOptions { get; internal set; }

        private AssemblyManifestDeclaration Manifest => this.ManifestModule?.AssemblyManifest;

        public string Name => this.Manifest?.Name ?? this.ManifestModule?.Name;

        public string FullName => this.Manifest?.FullName ?? this.Name;

        /// <summary>
        /// Gets the binding context of the domain that read the assembly.
        /// </summary>
        public AssemblyProcessorArchitecture ProcessorArchitecture => this.Manifest?.ProcessorArchitecture ?? AssemblyProcessorArchitecture.None;

        public bool IsRetargetable => this.Manifest?.IsRetargetable ?? false;

        public bool IsStronglyNamed => this.Manifest?.IsStronglyNamed ?? false;

        public PostSharp.BindingContext BindingContext => this.Domain?.BindingContext ?? PostSharp.BindingContext.Default;

        public Version Version => this.Manifest?.Version;

        public string Culture => this.Manifest?.Culture;

        public byte[] GetPublicKey() => this.Manifest?.GetPublicKey();

        public byte[] GetPublicKeyToken() => this.Manifest?.GetPublicKeyToken();

        public IAssemblyDeclaration AssemblyDeclaration => this.Manifest;

        internal void SetDomain( Domain domain ) => this.domain = domain;

        internal override Domain GetDomain() => this.domain;

        /// <summary>
        /// Gets the type definition of a name (<c>Ns.Outer+Inner</c> or <c>Ns.Outer/Inner</c>) in the modules of the
        /// assembly.
        /// </summary>
        public TypeDefDeclaration GetTypeDefinition( string typeName, BindingOptions bindingOptions = BindingOptions.Default )
        {
            foreach ( ModuleDeclaration module in this.Modules )
            {
                TypeDefDeclaration typeDef = module.FindTypeDefinition( typeName );
                if ( typeDef != null )
                    return typeDef;
            }

            return MemberLookup.NotFound<TypeDefDeclaration>( bindingOptions, "type", typeName, this );
        }

        public Assembly GetSystemAssembly( BindingOptions options = BindingOptions.Default )
        {
            if ( this.systemAssembly != null )
                return this.systemAssembly;

            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault( a => string.Equals( a.FullName, this.FullName, StringComparison.OrdinalIgnoreCase ) );
            try
            {
                loaded ??= this.Location != null ? Assembly.LoadFrom( this.Location ) : Assembly.Load( this.FullName );
            }
            catch ( Exception e ) when ( (options & BindingOptions.DontThrowException) != 0 && e is System.IO.IOException or BadImageFormatException )
            {
                return null;
            }

            this.systemAssembly = loaded;
            return loaded;
        }

        public AssemblyEnvelope GetAssemblyEnvelope( BindingOptions bindingOptions = BindingOptions.Default ) => this;

        public T GetTag<T>( TagId tagId ) => this.ManifestModule.AssemblyManifest != null ? this.ManifestModule.AssemblyManifest.GetTag<T>( tagId ) : this.ManifestModule.GetTag<T>( tagId );

        public void SetTag<T>( TagId tagId, T value )
        {
            if ( this.ManifestModule.AssemblyManifest != null )
                this.ManifestModule.AssemblyManifest.SetTag( tagId, value );
            else
                this.ManifestModule.SetTag( tagId, value );
        }

        public override string ToString() => this.FullName ?? "assembly";
    }

}
