using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Loads the exported types of an assembly manifest.
    /// </summary>
    internal interface IExportedTypeDeclarationProvider
    {
        void ImportExportedTypes();
    }

    /// <summary>
    /// A module: its types, its references to other assemblies, modules and types, and (for the manifest module) the
    /// assembly manifest. Read from a file by <see cref="ModuleReader"/>.
    /// </summary>
    public sealed partial class ModuleDeclaration : MetadataDeclaration, IModule, ITypeContainer, ITypeRefResolutionScope, IWriteReflectionName,
                                                    PostSharp.Sdk.Collections.INamed,
                                                    Binary.Debug.IDebugRecoverableErrorObserver
    {
        private readonly Dictionary<TagId, Dictionary<MetadataDeclaration, object>> customTags = new Dictionary<TagId, Dictionary<MetadataDeclaration, object>>();
        private AssemblyManifestDeclaration assemblyManifest;
        private Domain domain;
        private string name;

        public ModuleDeclaration() : this( null, new Binary.ImageProperties { MetadataProperties = new Binary.MetadataProperties() } )
        {
        }

        /// <summary>
        /// Creates an empty module of a domain, with the properties of the image it is to be written as.
        /// </summary>
        public ModuleDeclaration( Domain domain, Binary.ImageProperties imageProperties )
        {
            this.domain = domain;
            this.ImageProperties = imageProperties;
            this.Module = this;
            this.SetMetadataTokenCore( new MetadataToken( TokenType.Module, 0 ), false );

            // The module is the one row of its table (the writer maps it like the other declarations).
            this.Tables.AddReadDeclaration( this );
            this.Types = new TypeDefDeclarationCollection( this, "types" );
            this.TypeRefs = new TypeRefDeclarationCollection( this, "typeRefs" );
            this.TypeSpecs = new TypeSpecDeclarationCollection( this, "typeSpecs" );
            this.AssemblyRefs = new AssemblyRefDeclarationCollection( this, "assemblyRefs" );
            this.ModuleRefs = new ModuleRefDeclarationCollection( this, "moduleRefs" );
            this.StandaloneSignatures = new StandaloneSignatureDeclarationCollection( this, "standaloneSignatures" );
            this.Cache = new ModuleCache( this );
        }

        /// <summary>
        /// Gets or sets the name of the module (its file name, with the extension).
        /// </summary>
        public string Name
        {
            get => this.name;
            set
            {
                string oldName = this.name;
                this.name = value;
                this.OnPropertyChanged( nameof(this.Name), oldName, value );
            }
        }

        /// <summary>
        /// Gets or sets the properties of the PE image (read from the file, or given to a new module).
        /// </summary>
        public Binary.ImageProperties ImageProperties { get; set; }

        /// <summary>
        /// Gets the path of the file the module was read from, or <c>null</c>.
        /// </summary>
        public string FileName { get; internal set; }

        public Guid ModuleGuid { get; set; }

        public Guid ModuleVersionId
        {
            get => this.ModuleGuid;
            set => this.ModuleGuid = value;
        }

        /// <summary>
        /// Gets the assembly the module belongs to.
        /// </summary>
        public AssemblyEnvelope AssemblyEnvelope => this.Parent as AssemblyEnvelope;

        /// <inheritdoc />
        public IAssembly Assembly => this.AssemblyEnvelope;

        /// <summary>
        /// Gets or sets the assembly manifest (only the manifest module has one).
        /// </summary>
        public AssemblyManifestDeclaration AssemblyManifest
        {
            get => this.assemblyManifest;
            set
            {
                this.assemblyManifest = value;
                value?.SetParent( this, "assemblyManifest" );
            }
        }

        public TypeDefDeclarationCollection Types { get; }

        public TypeRefDeclarationCollection TypeRefs { get; }

        public TypeSpecDeclarationCollection TypeSpecs { get; }

        public AssemblyRefDeclarationCollection AssemblyRefs { get; }

        public ModuleRefDeclarationCollection ModuleRefs { get; }

        public StandaloneSignatureDeclarationCollection StandaloneSignatures { get; }

        /// <summary>
        /// Gets the values computed once for the module.
        /// </summary>
        public ModuleCache Cache { get; }

        /// <summary>
        /// Gets the reader the module was read with (it also loads the collections that are read lazily).
        /// </summary>
        public ModuleReader ModuleReader { get; internal set; }

        /// <summary>
        /// Gets what loads the exported types of the manifest when they are first read.
        /// </summary>
        internal IExportedTypeDeclarationProvider ExportedTypeDeclarationProvider
            => (IExportedTypeDeclarationProvider) this.ModuleReader ?? NoExportedTypeDeclarationProvider.Instance;

        /// <summary>
        /// Gets the problems found in the debugging information of the module (they do not stop the build).
        /// </summary>
        public IList<string> RecoverableErrors { get; } = new List<string>();

        void Binary.Debug.IDebugRecoverableErrorObserver.OnRecoverableError( string format, params object[] args )
            => this.RecoverableErrors.Add( string.Format( System.Globalization.CultureInfo.InvariantCulture, format, args ) );

        /// <summary>
        /// Gets or sets the entry point of the module.
        /// </summary>
        public MethodDefDeclaration EntryPoint { get; set; }

        /// <summary>
        /// Determines whether the module is the core library (it defines <c>System.Object</c>).
        /// </summary>
        public bool IsMscorlib => this.Types.GetByName( "System.Object" ) != null;

        /// <summary>
        /// Gets the processor architecture of an image from its PE kind, machine, CLI flags, assembly flags and metadata
        /// version (as the assembly name reports it).
        /// </summary>
        public static PostSharp.Reflection.AssemblyProcessorArchitecture GetProcessorArchitecture( PeKind kind, ImageFileMachine machine, ImageAttributes attributes,
                                                                                                AssemblyAttributes assemblyAttributes, string metadataVersion )
        {
            if ( metadataVersion != null && metadataVersion.StartsWith( "WindowsRuntime", StringComparison.Ordinal ) )
                return PostSharp.Reflection.AssemblyProcessorArchitecture.WinMD;

            if ( (assemblyAttributes & AssemblyAttributes.PlatformMask) == AssemblyAttributes.NoPlatform )
                return PostSharp.Reflection.AssemblyProcessorArchitecture.NoPlatform;

            switch ( (int) machine )
            {
                case 0x0200:
                    return PostSharp.Reflection.AssemblyProcessorArchitecture.IA64;
                case 0x8664:
                    return PostSharp.Reflection.AssemblyProcessorArchitecture.Amd64;
                case 0x01c4:
                case 0x01c0:
                    return PostSharp.Reflection.AssemblyProcessorArchitecture.Arm;
                case 0xAA64:
                    return PostSharp.Reflection.AssemblyProcessorArchitecture.Arm64;
            }

            if ( kind == PeKind.Pe32 && (attributes & ImageAttributes.ILOnly) != 0 && (attributes & ImageAttributes.Requires32Bits) == 0 )
                return PostSharp.Reflection.AssemblyProcessorArchitecture.MSIL;

            return kind == PeKind.Pe32 ? PostSharp.Reflection.AssemblyProcessorArchitecture.X86 : PostSharp.Reflection.AssemblyProcessorArchitecture.None;
        }

        internal void SetDomain( Domain domain ) => this.domain = domain;

        internal override Domain GetDomain() => this.domain ?? this.Parent?.Domain;

        /// <summary>
        /// Gets or sets the token map of the module.
        /// </summary>
        public MetadataDeclarationTables Tables { get; set; } = new MetadataDeclarationTables();

        internal MetadataDeclarationTables GetDeclarationIndex() => this.Tables;

        /// <summary>
        /// Sets the token of the module itself.
        /// </summary>
        public void SetMetadataToken( MetadataToken token ) => this.SetMetadataTokenCore( token, false );

        internal IDictionary<MetadataDeclaration, object> GetCustomTags( TagId tagId )
        {
            lock ( this.customTags )
            {
                if ( !this.customTags.TryGetValue( tagId, out Dictionary<MetadataDeclaration, object> tags ) )
                {
                    tags = new TagDictionary();
                    this.customTags.Add( tagId, tags );
                }

                return tags;
            }
        }

        /// <summary>
        /// Gets the declaration of a token of the module, or <c>null</c>.
        /// </summary>
        public MetadataDeclaration GetDeclaration( MetadataToken token )
            => token.TokenType == TokenType.Module ? this : this.Tables.GetDeclaration( token );

        /// <summary>
        /// Enumerates the declarations of one table of the module.
        /// </summary>
        public IEnumerator<MetadataDeclaration> GetDeclarationEnumerator( TokenType tokenType )
        {
            // The events of a type, and their custom attributes, are read when the type's events are first read.
            if ( tokenType == TokenType.Event || tokenType == TokenType.CustomAttribute )
            {
                foreach ( MetadataDeclaration type in this.Tables.GetDeclarations( TokenType.TypeDef ) )
                    _ = ((TypeDefDeclaration) type).Events.Count;
            }

            return this.Tables.GetDeclarations( tokenType ).GetEnumerator();
        }

        public override IType ParentType => null;

        public override IMember ParentMember => null;

        public override TokenType GetTokenType() => TokenType.Module;

        internal override object GetReflectionObjectImpl( Type[] genericTypeArguments, Type[] genericMethodArguments, BindingOptions bindingOptions )
        {
            Assembly assembly = this.AssemblyEnvelope?.GetSystemAssembly( bindingOptions );
            return assembly?.GetModule( this.Name ) ?? assembly?.ManifestModule;
        }

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options ) => stringBuilder.Append( this.Name );

        public void WriteReflectionName( StringBuilder stringBuilder, ReflectionNameOptions options, NameMapper mapper ) => stringBuilder.Append( this.Name );

        public override string ToString() => this.Name ?? "module";

        /// <summary>
        /// The exported types of a module made in memory: there are none to read.
        /// </summary>
        private sealed class NoExportedTypeDeclarationProvider : IExportedTypeDeclarationProvider
        {
            public static readonly NoExportedTypeDeclarationProvider Instance = new NoExportedTypeDeclarationProvider();

            public void ImportExportedTypes()
            {
            }
        }

        /// <summary>
        /// Tag values by declaration; a missing declaration reads as <c>null</c>.
        /// </summary>
        private sealed class TagDictionary : Dictionary<MetadataDeclaration, object>, IDictionary<MetadataDeclaration, object>
        {
            object IDictionary<MetadataDeclaration, object>.this[ MetadataDeclaration key ]
            {
                get
                {
                    lock ( this )
                    {
                        this.TryGetValue( key, out object value );
                        return value;
                    }
                }
                set
                {
                    lock ( this )
                    {
                        this[key] = value;
                    }
                }
            }
        }
    }
}
