using System;
using System.Globalization;
using System.Reflection;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Name parts shared by the assembly manifest and the assembly references.
    /// </summary>
    public abstract class AssemblyNameDeclaration : NamedMetadataDeclaration, IAssemblyName, IWriteReflectionName
    {
        private byte[] publicKey;
        private byte[] publicKeyToken;

        internal AssemblyNameDeclaration()
        {
        }

        public Version Version { get; set; }

        /// <summary>
        /// Gets or sets the name to write in place of <see cref="NamedMetadataDeclaration.Name"/> (the name under which
        /// the assembly is known in the code model stays), or <c>null</c>.
        /// </summary>
        public string OverwrittenName { get; set; }

        public string Culture { get; set; }

        /// <summary>
        /// Gets or sets the public key (manifest, or a reference given with a full key).
        /// </summary>
        public byte[] PublicKey
        {
            get => this.publicKey;
            set
            {
                this.publicKey = value;
                this.publicKeyToken = null;
            }
        }

        public byte[] GetPublicKey() => this.publicKey;

        public byte[] GetPublicKeyToken()
        {
            if ( this.publicKeyToken == null && this.publicKey != null && this.publicKey.Length > 0 )
            {
                AssemblyName name = new AssemblyName();
                name.SetPublicKey( this.publicKey );
                this.publicKeyToken = name.GetPublicKeyToken();
            }

            return this.publicKeyToken;
        }

        internal void SetPublicKeyToken( byte[] token )
        {
            this.publicKey = null;
            this.publicKeyToken = token;
        }

        /// <summary>
        /// Gets the binding context of the domain that holds the name.
        /// </summary>
        public BindingContext BindingContext => this.Domain?.BindingContext ?? BindingContext.Default;

        // The flags of the row (AssemblyAttributes or AssemblyRefAttributes, which share the retargetable and platform bits).
        internal abstract int GetAttributeFlags();

        public AssemblyProcessorArchitecture ProcessorArchitecture => (AssemblyProcessorArchitecture) ((this.GetAttributeFlags() & 0x70) >> 4);

        public bool IsRetargetable => (this.GetAttributeFlags() & 0x100) != 0;

        public bool IsStronglyNamed => this.GetPublicKeyToken() is { Length: > 0 };

        /// <summary>
        /// Gets the display name (<c>Name, Version=…, Culture=…, PublicKeyToken=…</c>).
        /// </summary>
        public string FullName
        {
            get
            {
                StringBuilder builder = new StringBuilder( this.Name );
                if ( this.Version != null )
                    builder.Append( ", Version=" ).Append( this.Version );
                builder.Append( ", Culture=" ).Append( string.IsNullOrEmpty( this.Culture ) ? "neutral" : this.Culture );
                byte[] token = this.GetPublicKeyToken();
                builder.Append( ", PublicKeyToken=" );
                if ( token == null || token.Length == 0 )
                {
                    builder.Append( "null" );
                }
                else
                {
                    foreach ( byte b in token )
                        builder.Append( b.ToString( "x2", CultureInfo.InvariantCulture ) );
                }

                return builder.ToString();
            }
        }

        /// <summary>
        /// Gets the name as a <see cref="AssemblyName"/>.
        /// </summary>
        public AssemblyName ToAssemblyName()
        {
            AssemblyName name = new AssemblyName { Name = this.Name, Version = this.Version, CultureInfo = string.IsNullOrEmpty( this.Culture ) ? CultureInfo.InvariantCulture : new CultureInfo( this.Culture ) };
            if ( this.publicKey != null )
                name.SetPublicKey( this.publicKey );
            else if ( this.GetPublicKeyToken() != null )
                name.SetPublicKeyToken( this.GetPublicKeyToken() );
            return name;
        }

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => stringBuilder.Append( this.FullName );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper ) => stringBuilder.Append( this.FullName );

        public override string ToString() => this.FullName;
    }

    /// <summary>
    /// The manifest of an assembly (in its manifest module).
    /// </summary>
    public sealed partial class AssemblyManifestDeclaration : AssemblyNameDeclaration, IAssemblyDeclaration
    {
        public AssemblyManifestDeclaration()
        {
            this.Resources = new ManifestResourceDeclarationCollection( this, "resources" );
            this.ExportedTypes = new ExportedTypeDeclarationCollection( this, "exportedTypes" );
            this.PermissionSets = new PermissionSetDeclarationCollection( this, "permissionSets" );
        }

        /// <summary>
        /// Gets the permission sets the assembly requests (declarative security on the assembly).
        /// </summary>
        public PermissionSetDeclarationCollection PermissionSets { get; }

        public System.Configuration.Assemblies.AssemblyHashAlgorithm HashAlgorithm { get; set; }

        public AssemblyAttributes Attributes { get; set; }

        internal override int GetAttributeFlags() => (int) this.Attributes;

        public ManifestResourceDeclarationCollection Resources { get; }

        public ExportedTypeDeclarationCollection ExportedTypes { get; }

        /// <summary>
        /// Finds an exported type by its full name (<c>Ns.Outer+Inner</c> for a nested one), or <c>null</c>.
        /// </summary>
        public ExportedTypeDeclaration FindExportedType( string fullName )
        {
            string[] parts = fullName.Split( '+' );
            ExportedTypeDeclaration exported = this.ExportedTypes.GetByName( parts[0] );
            for ( int i = 1; i < parts.Length && exported != null; i++ )
                exported = exported.NestedTypes.GetByName( parts[i] );

            return exported;
        }

        public override TokenType GetTokenType() => TokenType.Assembly;

        public IAssemblyDeclaration TranslateAssembly( ModuleDeclaration targetModule )
            => targetModule == this.Module ? this : targetModule.FindAssemblyRef( this, true );

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.Module.AssemblyEnvelope?.GetSystemAssembly( bindingOptions );
    }

    /// <summary>
    /// A reference of a module to an assembly; the type references it scopes are its <see cref="TypeRefs"/>.
    /// </summary>
    public sealed partial class AssemblyRefDeclaration : AssemblyNameDeclaration, IAssembly, IAssemblyDeclaration, ITypeRefResolutionScope, IManifestResourceImplementation
    {
        public AssemblyRefDeclaration()
        {
            this.TypeRefs = new TypeRefDeclarationCollection( this, "typeRefs" );
        }

        public TypeRefDeclarationCollection TypeRefs { get; }

        public AssemblyRefAttributes Attributes { get; set; }

        internal override int GetAttributeFlags() => (int) this.Attributes;

        /// <summary>
        /// Gets or sets the hash of the referenced file (rarely set).
        /// </summary>
        public byte[] HashValue { get; set; }

        public override TokenType GetTokenType() => TokenType.AssemblyRef;

        public IAssemblyDeclaration AssemblyDeclaration => this;

        /// <summary>
        /// Gets the referenced assembly in the domain of the module, reading it when needed.
        /// </summary>
        public AssemblyEnvelope GetAssemblyEnvelope( BindingOptions bindingOptions = BindingOptions.Default )
            => this.Domain?.GetAssembly( this, bindingOptions ) ??
               MemberLookup.NotFound<AssemblyEnvelope>( bindingOptions, "assembly", this.FullName, this.Module );

        public Assembly GetSystemAssembly( BindingOptions options = BindingOptions.Default ) => this.GetAssemblyEnvelope( options )?.GetSystemAssembly( options );

        public IAssemblyDeclaration TranslateAssembly( ModuleDeclaration targetModule )
            => targetModule == this.Module ? this : targetModule.FindAssemblyRef( this, true );

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetSystemAssembly( bindingOptions );
    }

    /// <summary>
    /// A reference to another module of the same assembly (or to a native library of P/Invoke methods).
    /// </summary>
    public sealed partial class ModuleRefDeclaration : NamedMetadataDeclaration, ITypeRefResolutionScope, IMemberRefResolutionScope
    {
        public ModuleRefDeclaration()
        {
            this.TypeRefs = new TypeRefDeclarationCollection( this, "typeRefs" );
            this.FieldRefs = new FieldRefDeclarationCollection( this, "fieldRefs" );
            this.MethodRefs = new MethodRefDeclarationCollection( this, "methodRefs" );
        }

        public TypeRefDeclarationCollection TypeRefs { get; }

        /// <summary>
        /// Gets the references to global fields of the module.
        /// </summary>
        public FieldRefDeclarationCollection FieldRefs { get; }

        /// <summary>
        /// Gets the references to global methods of the module.
        /// </summary>
        public MethodRefDeclarationCollection MethodRefs { get; }

        public bool ContainsGenericArguments() => false;

        public GenericMap GetGenericContext( GenericContextOptions options = GenericContextOptions.None ) => DeclarationSignatures.EmptyMap;

        public bool IsGenericDefinition => false;

        public bool IsGenericInstance => false;

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public override TokenType GetTokenType() => TokenType.ModuleRef;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.Module.AssemblyEnvelope?.GetSystemAssembly( bindingOptions )?.GetModule( this.Name );
    }

    /// <summary>
    /// A resource of the assembly manifest, embedded in the module or found in another file or assembly.
    /// </summary>
    public sealed partial class ManifestResourceDeclaration : NamedMetadataDeclaration
    {
        public ManifestResourceAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets the content of an embedded resource.
        /// </summary>
        public byte[] ContentBytes { get; set; }

        /// <summary>
        /// Gets or sets where a resource that is not embedded stands: an assembly reference or a file of the assembly
        /// (<c>null</c> for an embedded resource).
        /// </summary>
        public IManifestResourceImplementation Implementation { get; set; }

        /// <summary>
        /// Gets or sets the offset of the resource in the file given by <see cref="Implementation"/>.
        /// </summary>
        public int FileOffset { get; set; }

        public bool IsPublic
        {
            get => (this.Attributes & ManifestResourceAttributes.VisibilityMask) == ManifestResourceAttributes.Public;
            set => this.Attributes = (this.Attributes & ~ManifestResourceAttributes.VisibilityMask) |
                                     (value ? ManifestResourceAttributes.Public : ManifestResourceAttributes.Private);
        }

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public override TokenType GetTokenType() => TokenType.ManifestResource;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions ) => null;
    }

    /// <summary>
    /// A type that the assembly exports from another module or forwards to another assembly.
    /// </summary>
    public sealed partial class ExportedTypeDeclaration : NamedMetadataDeclaration, ITypeDeclaration, IManifestResourceImplementation
    {
        public ExportedTypeDeclaration()
        {
            this.NestedTypes = new ExportedTypeDeclarationCollection( this, "nestedTypes" );
        }

        public TypeAttributes Attributes { get; set; }

        /// <summary>
        /// Gets or sets the assembly the type is forwarded to.
        /// </summary>
        public AssemblyRefDeclaration ForwardedTo { get; set; }

        /// <summary>
        /// Gets the exported type that declares the current one (its parent), or <c>null</c>.
        /// </summary>
        public ExportedTypeDeclaration DeclaringExportedType => this.Parent as ExportedTypeDeclaration;

        /// <summary>
        /// Gets the exported types nested in the current one (the name of a nested type is its simple name, as the
        /// ExportedType table holds it).
        /// </summary>
        public ExportedTypeDeclarationCollection NestedTypes { get; }

        System.Collections.Generic.IReadOnlyCollection<ITypeDeclaration> ITypeDeclaration.NestedTypes => this.NestedTypes;

        // The nested types are read with the manifest's exported types, not on their own.
        internal override bool IsDeeplyLoaded() => false;

        /// <summary>
        /// Gets the full name of the type (<c>Ns.Outer+Inner</c> for a nested type).
        /// </summary>
        public string FullName => this.DeclaringExportedType != null ? this.DeclaringExportedType.FullName + "+" + this.Name : this.Name;

        /// <summary>
        /// Gets the definition of the type in the assembly it is forwarded to.
        /// </summary>
        public TypeDefDeclaration GetTypeDefinition()
            => this.ForwardedTo?.GetAssemblyEnvelope( BindingOptions.DontThrowException )?.GetTypeDefinition( this.FullName, BindingOptions.DontThrowException );

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public override TokenType GetTokenType() => TokenType.ExportedType;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
            => this.GetTypeDefinition()?.GetSystemType( genericTypeArguments, genericMethodArguments, bindingOptions );
    }

    /// <summary>
    /// Where a manifest resource that is not embedded in the module stands (an assembly reference, a file of the assembly
    /// or an exported type).
    /// </summary>
    public interface IManifestResourceImplementation : IMetadataDeclaration
    {
    }

    /// <summary>
    /// A file of a multi-file assembly (a row of the File table).
    /// </summary>
    public sealed partial class ManifestFileDeclaration : NamedMetadataDeclaration, IManifestResourceImplementation
    {
        /// <summary>
        /// Gets or sets whether the file is a module with metadata (otherwise a plain resource file).
        /// </summary>
        public bool HasMetadata { get; set; }

        /// <summary>
        /// Gets or sets the hash of the file's content.
        /// </summary>
        public byte[] Hash { get; set; }

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public override TokenType GetTokenType() => TokenType.File;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions ) => null;
    }

}
