/*
 * Builds a tree of code-model declarations under a ModuleDeclaration from the bytes of a .NET PE
 * file. ReadModule loads the whole file, wraps it in a PEReader and a MetadataReader, and calls
 * Read, which walks the metadata tables in a fixed order. Each Register call stamps a declaration
 * with its metadata token and adds it to the module's tables, and later steps find declarations
 * again by token through Get. A step can only link to declarations that an earlier step, or an
 * earlier pass of the same step, has registered, so several readers create all their rows first
 * and link them in a second loop. The reader stays on the module, and ImportEvents and
 * ImportExportedTypes use it after Read has finished.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Collections;

namespace PostSharp.Sdk.CodeModel
{
    /// <summary>
    /// Reads a module from a PE file into the code model: the module and its manifest, the references to assemblies,
    /// modules, types and members, the types with their fields, methods, parameters, generic parameters, properties and
    /// interfaces, the custom attributes, the resources. The byte work is done by <see cref="PEReader"/> and
    /// <see cref="MetadataReader"/>; signature blobs go to the signature reader, method bodies (read when first asked
    /// for) to the method-body reader. Events and exported types are read when their collection is first read.
    /// </summary>
    public sealed partial class ModuleReader : IDisposable, IExportedTypeDeclarationProvider
    {
        /// <summary>
        /// Both readers are created once, in the constructor, and are used by every step that
        /// follows.
        /// </summary>
        private readonly PEReader peReader;
        private readonly MetadataReader metadata;
        private readonly ModuleDeclaration module;
        /// <summary>
        /// The raw file bytes. ReadData and ReadResource index them directly, using file positions
        /// from GetFileOffset.
        /// </summary>
        private readonly byte[] image;

        /// <summary>
        /// Only ReadModule creates a reader. Parsing the PE headers and the metadata starts here,
        /// so a malformed file can fail during construction with BadImageFormatException, which
        /// ReadModule catches.
        /// </summary>
        private ModuleReader( ModuleDeclaration module, byte[] image )
        {
            this.module = module;
            this.image = image;
            this.peReader = new PEReader( ImmutableArray.Create( image ) );
            this.metadata = this.peReader.GetMetadataReader();
        }

        /// <summary>
        /// Gets the reader of the metadata of the file.
        /// </summary>
        public MetadataReader MetadataReader => this.metadata;

        /// <summary>
        /// Gets the reader of the PE file.
        /// </summary>
        public PEReader PEReader => this.peReader;

        /// <summary>
        /// Reads a module from a file.
        /// </summary>
        public static ModuleDeclaration ReadModule( Domain domain, string fileName )
        {
            // The file is read completely at this point. Every later read, including ImportEvents
            // and ImportExportedTypes after Read has returned, uses this in-memory image and not
            // the disk.
            byte[] image = File.ReadAllBytes( fileName );
            ModuleDeclaration module = new ModuleDeclaration { FileName = fileName };
            module.SetDomain( domain );

            ModuleReader reader;
            try
            {
                reader = new ModuleReader( module, image );
            }
            catch ( BadImageFormatException e )
            {
                // The parse error becomes an AssemblyLoadException with CannotLoadModule as the
                // result, and the original exception is kept as the inner exception.
                throw new AssemblyLoadException( string.Format( "The file '{0}' is not a .NET module: {1}", fileName, e.Message ), null,
                                                 AssemblyMatchResult.CannotLoadModule, null, e );
            }

            // A file that parses as PE but carries no CLI metadata gets the same result code, but
            // with no inner exception.
            if ( !reader.peReader.HasMetadata )
                throw new AssemblyLoadException( string.Format( "The file '{0}' has no .NET metadata.", fileName ), null,
                                                 AssemblyMatchResult.CannotLoadModule, null );

            // The reader is attached to the module before Read runs. The module is returned only
            // after Read completes; if any step throws, the exception propagates and no module is
            // returned.
            module.ModuleReader = reader;
            reader.Read();
            return module;
        }

        /// <summary>
        /// The token holds the table index in its high byte and the 1-based row in its low 24 bits.
        /// For example, TypeDef row 3 gives 0x02000003.
        /// </summary>
        private static MetadataToken Token( EntityHandle handle ) => new MetadataToken( (uint) MetadataTokens.GetToken( handle ) );

        private static MetadataToken Token( Handle handle ) => new MetadataToken( (uint) MetadataTokens.GetToken( handle ) );

        /// <summary>
        /// Every declaration that Get must find later goes through this method. It sets the token,
        /// marks the declaration as read from the file, and adds it to the module's tables.
        /// Returning the same object lets callers register and add in one expression.
        /// </summary>
        private T Register<T>( T declaration, EntityHandle handle ) where T : MetadataDeclaration
        {
            declaration.SetMetadataTokenCore( Token( handle ), false );
            declaration.IsOriginal = true;
            this.module.Tables.AddReadDeclaration( declaration );
            return declaration;
        }

        /// <summary>
        /// A nil handle gives null. A token whose declaration is of another type also gives null,
        /// because of `as`. For example, Get&lt;TypeRefDeclaration&gt; on a TypeDef token returns
        /// null.
        /// </summary>
        private T Get<T>( EntityHandle handle ) where T : class => handle.IsNil ? null : this.module.GetDeclaration( Token( handle ) ) as T;

        /// <summary>
        /// A nil handle gives null, not an empty string, so an absent name or culture can be told
        /// apart from one that is present.
        /// </summary>
        private string GetString( StringHandle handle ) => handle.IsNil ? null : this.metadata.GetString( handle );

        /// <summary>
        /// As with strings, a nil blob gives null rather than an empty array.
        /// </summary>
        private byte[] GetBlob( BlobHandle handle ) => handle.IsNil ? null : this.metadata.GetBlobBytes( handle );

        private void Read()
        {
            // The Module table has a single row, which holds the module name and the GUID index of
            // the MVID.
            ModuleDefinition moduleDefinition = this.metadata.GetModuleDefinition();
            this.module.Name = this.GetString( moduleDefinition.Name );
            this.module.ModuleGuid = this.metadata.GetGuid( moduleDefinition.Mvid );

            this.module.ImageProperties = this.ReadImageProperties();

            // The Assembly table has a row only for a module that carries a manifest. Without one,
            // AssemblyManifest stays unset, and ReadManifestResources then returns at once.
            if ( this.metadata.IsAssembly )
                this.ReadAssemblyManifest();

            // Assembly and module references come first because type references use them as
            // resolution scopes. Type definitions, references and specifications all exist before
            // ReadTypeMembers resolves base types and interfaces against them.
            this.ReadAssemblyRefs();
            this.ReadModuleRefs();
            this.ReadTypeDefs();
            this.ReadTypeRefs();
            this.ReadTypeSpecs();
            this.ReadTypeMembers();
            // Member references come after type members because their parent can be a TypeDef or a
            // MethodDef. The MethodImpl rows are completed at the end of ReadMemberRefs, once both
            // definitions and references exist.
            this.ReadMemberRefs();
            this.ReadMethodSpecs();
            this.ReadGenericParameterConstraints();
            // Custom attributes are read near the end, so that declarations of every kind they can
            // be attached to have already been registered.
            this.ReadCustomAttributes();
            this.ReadManifestResources();

            // Per ECMA-335, this header field is a method token unless the NativeEntryPoint flag
            // is set, in which case it is an RVA. A value of 0 means there is no entry point. If
            // the token names something other than a MethodDef, `as` leaves EntryPoint null.
            int entryPoint = this.peReader.PEHeaders.CorHeader.EntryPointTokenOrRelativeVirtualAddress;
            if ( entryPoint != 0 && (this.peReader.PEHeaders.CorHeader.Flags & CorFlags.NativeEntryPoint) == 0 )
                this.module.EntryPoint = this.module.GetDeclaration( new MetadataToken( entryPoint ) ) as MethodDefDeclaration;
        }

        /// <summary>
        /// Copies values from the COFF, optional and CLI headers. The enum conversions go through
        /// the numeric value, so a value that the target enum does not name is passed through
        /// unchanged.
        /// </summary>
        private Binary.ImageProperties ReadImageProperties()
        {
            PEHeaders headers = this.peReader.PEHeaders;
            PEHeader pe = headers.PEHeader;
            DllCharacteristics dllCharacteristics = pe.DllCharacteristics;
            return new Binary.ImageProperties
            {
                TargetMachine = (ImageFileMachine) (int) headers.CoffHeader.Machine,
                LargeAddressAware = (headers.CoffHeader.Characteristics & Characteristics.LargeAddressAware) != 0,
                Kind = (PeKind) (ushort) pe.Magic,
                LinkerMajorVersion = pe.MajorLinkerVersion,
                LinkerMinorVersion = pe.MinorLinkerVersion,
                BaseAddress = pe.ImageBase,
                FileAlignment = (uint) pe.FileAlignment,
                SectionAlignment = (uint) pe.SectionAlignment,
                OperatingSystemMajorVersion = pe.MajorOperatingSystemVersion,
                OperatingSystemMinorVersion = pe.MinorOperatingSystemVersion,
                ImageMajorVersion = pe.MajorImageVersion,
                ImageMinorVersion = pe.MinorImageVersion,
                SubsystemMajorVersion = pe.MajorSubsystemVersion,
                SubsystemMinorVersion = pe.MinorSubsystemVersion,
                Subsystem = (int) pe.Subsystem,
                SupportsHighEntropyVirtualAddresses = (dllCharacteristics & DllCharacteristics.HighEntropyVirtualAddressSpace) != 0,
                RequiresAppContainer = (dllCharacteristics & DllCharacteristics.AppContainer) != 0,
                SupportsControlFlowGuard = ((int) dllCharacteristics & 0x4000) != 0,
                StackReserve = pe.SizeOfStackReserve,
                StackCommit = pe.SizeOfStackCommit,
                HeapReserve = pe.SizeOfHeapReserve,
                HeapCommit = pe.SizeOfHeapCommit,
                Attributes = (ImageAttributes) (int) headers.CorHeader.Flags,
                RuntimeMajorVersion = headers.CorHeader.MajorRuntimeVersion,
                RuntimeMinorVersion = headers.CorHeader.MinorRuntimeVersion,
                MetadataProperties = new Binary.MetadataProperties { VersionString = this.metadata.MetadataVersion }
            };
        }

        private void ReadAssemblyManifest()
        {
            // The Assembly table has at most one row, so the manifest is registered under the
            // fixed AssemblyDefinition handle, whose token is 0x20000001.
            AssemblyDefinition assembly = this.metadata.GetAssemblyDefinition();
            AssemblyManifestDeclaration manifest = new AssemblyManifestDeclaration
            {
                Name = this.GetString( assembly.Name ),
                Version = assembly.Version,
                Culture = this.GetString( assembly.Culture ),
                Attributes = (AssemblyAttributes) (int) assembly.Flags,
                HashAlgorithm = (System.Configuration.Assemblies.AssemblyHashAlgorithm) (int) assembly.HashAlgorithm,
                PublicKey = this.GetBlob( assembly.PublicKey )
            };

            this.Register( manifest, EntityHandle.AssemblyDefinition );
            this.module.AssemblyManifest = manifest;
            // Declarative security is read after Register, into the manifest's own collection.
            this.ReadPermissions( assembly.GetDeclarativeSecurityAttributes(), manifest.PermissionSets );
        }

        private void ReadAssemblyRefs()
        {
            // References are added in table order, so their position in module.AssemblyRefs
            // follows their row number.
            foreach ( AssemblyReferenceHandle handle in this.metadata.AssemblyReferences )
            {
                AssemblyReference reference = this.metadata.GetAssemblyReference( handle );
                AssemblyRefDeclaration assemblyRef = new AssemblyRefDeclaration
                {
                    Name = this.GetString( reference.Name ),
                    Version = reference.Version,
                    Culture = this.GetString( reference.Culture ),
                    Attributes = (AssemblyRefAttributes) (int) reference.Flags,
                    HashValue = this.GetBlob( reference.HashValue )
                };

                // The same blob column holds either a full public key or a public key token. The
                // PublicKey flag on the reference tells which, and the blob is stored in the
                // matching slot.
                byte[] key = this.GetBlob( reference.PublicKeyOrToken );
                if ( (reference.Flags & System.Reflection.AssemblyFlags.PublicKey) != 0 )
                    assemblyRef.PublicKey = key;
                else
                    assemblyRef.SetPublicKeyToken( key );

                this.Register( assemblyRef, handle );
                this.module.AssemblyRefs.Add( assemblyRef );
            }
        }

        private void ReadModuleRefs()
        {
            // Metadata rows are numbered from 1, so the loop runs from 1 up to and including the
            // row count.
            for ( int row = 1; row <= this.metadata.GetTableRowCount( TableIndex.ModuleRef ); row++ )
            {
                ModuleReferenceHandle handle = MetadataTokens.ModuleReferenceHandle( row );
                ModuleRefDeclaration moduleRef = new ModuleRefDeclaration { Name = this.GetString( this.metadata.GetModuleReference( handle ).Name ) };
                this.Register( moduleRef, handle );
                this.module.ModuleRefs.Add( moduleRef );
            }
        }

        /// <summary>
        /// Reads the TypeDef table in two passes. The first creates and registers one declaration
        /// per row. The second attaches each declaration to the module or to its declaring type.
        /// For a type with no ClassLayout row, GetLayout returns zeros, and those zeros are stored
        /// as they are.
        /// </summary>
        private void ReadTypeDefs()
        {
            // All types first (a nested type may come before the type that declares it), then the tree.
            List<(TypeDefinitionHandle Handle, TypeDefDeclaration Type)> types = new List<(TypeDefinitionHandle, TypeDefDeclaration)>();
            foreach ( TypeDefinitionHandle handle in this.metadata.TypeDefinitions )
            {
                TypeDefinition definition = this.metadata.GetTypeDefinition( handle );
                string name = this.GetString( definition.Name );
                string ns = this.GetString( definition.Namespace );
                TypeDefDeclaration typeDef = new TypeDefDeclaration
                {
                    Name = definition.GetDeclaringType().IsNil && !string.IsNullOrEmpty( ns ) ? ns + "." + name : name,
                    Attributes = definition.Attributes,
                    IsReadFromFile = true
                };

                TypeLayout layout = definition.GetLayout();
                typeDef.ExplicitAlignment = layout.PackingSize;
                typeDef.ExplicitTypeSize = layout.Size;

                this.Register( typeDef, handle );
                types.Add( (handle, typeDef) );
            }

            // Records which types have already been attached. AttachTypeDef can reach a declaring
            // type before the outer loop does, and this set stops that type from being added
            // twice.
            HashSet<TypeDefDeclaration> attached = new HashSet<TypeDefDeclaration>();
            foreach ( (TypeDefinitionHandle handle, TypeDefDeclaration typeDef) in types )
                this.AttachTypeDef( handle, typeDef, attached );
        }

        /// <summary>
        /// Attaches the declaring type before adding the nested one to it. For example, if nested
        /// row 2 refers to declaring row 5, handling row 2 first puts row 5 in module.Types, then
        /// adds row 2 to row 5's Types. When the loop reaches row 5, it returns at once. The
        /// recursion is as deep as the nesting.
        /// </summary>
        private void AttachTypeDef( TypeDefinitionHandle handle, TypeDefDeclaration typeDef, HashSet<TypeDefDeclaration> attached )
        {
            if ( !attached.Add( typeDef ) )
                return;

            TypeDefinitionHandle declaringHandle = this.metadata.GetTypeDefinition( handle ).GetDeclaringType();
            if ( declaringHandle.IsNil )
            {
                this.module.Types.Add( typeDef );
            }
            else
            {
                TypeDefDeclaration declaringType = this.Get<TypeDefDeclaration>( declaringHandle );
                this.AttachTypeDef( declaringHandle, declaringType, attached );
                declaringType.Types.Add( typeDef );
            }
        }

        private void ReadTypeRefs()
        {
            // Walks every row. A row that an earlier call already read as a resolution scope is
            // returned from the memo in ReadTypeRef.
            foreach ( TypeReferenceHandle handle in this.metadata.TypeReferences )
                this.ReadTypeRef( handle );
        }

        private TypeRefDeclaration ReadTypeRef( TypeReferenceHandle handle )
        {
            // Memoised by token, so each row is created once, whether it is reached from the table
            // walk or as the scope of a nested reference.
            TypeRefDeclaration existing = this.Get<TypeRefDeclaration>( handle );
            if ( existing != null )
                return existing;

            TypeReference reference = this.metadata.GetTypeReference( handle );
            string name = this.GetString( reference.Name );
            string ns = this.GetString( reference.Namespace );
            // A nested type reference has another type reference as its scope. Its name is stored
            // without the namespace, matching the TypeDef naming rule.
            bool nested = reference.ResolutionScope.Kind == HandleKind.TypeReference;
            TypeRefDeclaration typeRef = new TypeRefDeclaration { Name = !nested && !string.IsNullOrEmpty( ns ) ? ns + "." + name : name };
            // Registering before the scope is resolved makes the memo lookup succeed if this row
            // is reached again. The scope itself may lie later in the table, and ReadTypeRef reads
            // it recursively.
            this.Register( typeRef, handle );

            switch ( reference.ResolutionScope.Kind )
            {
                case HandleKind.TypeReference:
                    this.ReadTypeRef( (TypeReferenceHandle) reference.ResolutionScope ).TypeRefs.Add( typeRef );
                    break;
                case HandleKind.AssemblyReference:
                    // Assembly and module references were registered by earlier steps of Read, so
                    // Get finds them here.
                    this.Get<AssemblyRefDeclaration>( reference.ResolutionScope ).TypeRefs.Add( typeRef );
                    break;
                case HandleKind.ModuleReference:
                    this.Get<ModuleRefDeclaration>( reference.ResolutionScope ).TypeRefs.Add( typeRef );
                    break;
                default:
                    // Module scope (or none, which the exported types resolve).
                    this.module.TypeRefs.Add( typeRef );
                    break;
            }

            return typeRef;
        }

        /// <summary>
        /// Each TypeSpec row is registered and added to the module in row order before any
        /// signature is decoded.
        /// </summary>
        private void ReadTypeSpecs()
        {
            List<(TypeSpecificationHandle, TypeSpecDeclaration)> typeSpecs = new List<(TypeSpecificationHandle, TypeSpecDeclaration)>();
            for ( int row = 1; row <= this.metadata.GetTableRowCount( TableIndex.TypeSpec ); row++ )
            {
                TypeSpecificationHandle handle = MetadataTokens.TypeSpecificationHandle( row );
                TypeSpecDeclaration typeSpec = this.Register( new TypeSpecDeclaration(), handle );
                this.module.TypeSpecs.Add( typeSpec );
                typeSpecs.Add( (handle, typeSpec) );
            }

            // The signatures once every type-spec token has its declaration.
            foreach ( (TypeSpecificationHandle handle, TypeSpecDeclaration typeSpec) in typeSpecs )
                typeSpec.Signature = this.ReadTypeSpecSignature( this.metadata.GetTypeSpecification( handle ).Signature );
        }

        /// <summary>
        /// Runs in two passes over the TypeDef table. The first reads the generic parameters,
        /// fields and methods of every type. The second reads everything that can point at any type
        /// or method of the module.
        /// </summary>
        private void ReadTypeMembers()
        {
            foreach ( TypeDefinitionHandle handle in this.metadata.TypeDefinitions )
            {
                TypeDefinition definition = this.metadata.GetTypeDefinition( handle );
                TypeDefDeclaration typeDef = this.Get<TypeDefDeclaration>( handle );

                // Type generic parameters are registered here, under their GenericParam tokens.
                this.ReadGenericParameters( definition.GetGenericParameters(), typeDef.GenericParameters, GenericParameterKind.Type );
                foreach ( FieldDefinitionHandle fieldHandle in definition.GetFields() )
                    typeDef.Fields.Add( this.ReadField( fieldHandle ) );
                foreach ( MethodDefinitionHandle methodHandle in definition.GetMethods() )
                    typeDef.Methods.Add( this.ReadMethod( methodHandle ) );
            }

            // Base types, interfaces, properties, overrides and constraints refer to any type and method of the module.
            foreach ( TypeDefinitionHandle handle in this.metadata.TypeDefinitions )
            {
                TypeDefinition definition = this.metadata.GetTypeDefinition( handle );
                TypeDefDeclaration typeDef = this.Get<TypeDefDeclaration>( handle );
                // A nil base type gives null, as for interfaces. Otherwise the token can name a
                // TypeDef, a TypeRef or a TypeSpec, all of which are registered by this point.
                typeDef.BaseType = this.Get<IType>( definition.BaseType );

                foreach ( InterfaceImplementationHandle implementationHandle in definition.GetInterfaceImplementations() )
                {
                    InterfaceImplementation implementation = this.metadata.GetInterfaceImplementation( implementationHandle );
                    // Each InterfaceImpl row becomes its own registered declaration, so the
                    // custom-attribute pass can later find it by token.
                    typeDef.InterfaceImplementations.Add(
                        this.Register( new InterfaceImplementationDeclaration { ImplementedInterface = this.Get<IType>( implementation.Interface ) },
                                       implementationHandle ) );
                }

                foreach ( PropertyDefinitionHandle propertyHandle in definition.GetProperties() )
                    typeDef.Properties.Add( this.ReadProperty( propertyHandle ) );

                // Only the implementing MethodDef is linked here. The implemented method is filled
                // in at the end of ReadMemberRefs, which finds this declaration again by its
                // MethodImpl token.
                foreach ( MethodImplementationHandle implementationHandle in definition.GetMethodImplementations() )
                {
                    System.Reflection.Metadata.MethodImplementation implementation = this.metadata.GetMethodImplementation( implementationHandle );
                    MethodDefDeclaration body = this.Get<MethodDefDeclaration>( implementation.MethodBody );
                    body?.InterfaceImplementations.Add(
                        this.Register( new MethodImplementationDeclaration(), implementationHandle ) );
                }

                this.ReadPermissions( definition.GetDeclarativeSecurityAttributes(), typeDef.PermissionSets );
            }
        }

        /// <summary>
        /// Used for both types and methods; the kind records which owns the parameters. Ordinal is
        /// the zero-based position in the owner's list. For example, a type with parameters TKey
        /// and TValue gives ordinals 0 and 1.
        /// </summary>
        private void ReadGenericParameters( GenericParameterHandleCollection handles, GenericParameterDeclarationCollection target, GenericParameterKind kind )
        {
            foreach ( GenericParameterHandle handle in handles )
            {
                GenericParameter parameter = this.metadata.GetGenericParameter( handle );
                GenericParameterDeclaration declaration = new GenericParameterDeclaration
                {
                    Name = this.GetString( parameter.Name ), Ordinal = parameter.Index, Attributes = parameter.Attributes, Kind = kind
                };

                target.Add( this.Register( declaration, handle ) );
            }
        }

        /// <summary>
        /// Shared by the assembly, types and methods. The action is converted through its numeric
        /// value, and the permission blob is kept raw, without decoding.
        /// </summary>
        private void ReadPermissions( DeclarativeSecurityAttributeHandleCollection handles, PermissionSetDeclarationCollection target )
        {
            foreach ( DeclarativeSecurityAttributeHandle handle in handles )
            {
                DeclarativeSecurityAttribute attribute = this.metadata.GetDeclarativeSecurityAttribute( handle );
                target.Add( this.Register( new PermissionSetDeclaration
                {
                    SecurityAction = (System.Security.Permissions.SecurityAction) (int) attribute.Action,
                    Blob = this.GetBlob( attribute.PermissionSet )
                }, handle ) );
            }
        }

        private FieldDefDeclaration ReadField( FieldDefinitionHandle handle )
        {
            FieldDefinition definition = this.metadata.GetFieldDefinition( handle );
            FieldDefDeclaration field = new FieldDefDeclaration { Name = this.GetString( definition.Name ), Attributes = definition.Attributes };
            // The field is registered before its signature, constant, marshalling and data are
            // read.
            this.Register( field, handle );

            field.FieldType = this.ReadFieldSignature( definition.Signature );

            // GetOffset returns -1 when the field has no FieldLayout row, so only an explicit
            // offset is stored.
            int offset = definition.GetOffset();
            if ( offset >= 0 )
                field.Offset = offset;

            if ( !definition.GetDefaultValue().IsNil )
                field.LiteralValue = this.ReadConstant( definition.GetDefaultValue() );

            if ( !definition.GetMarshallingDescriptor().IsNil )
                field.MarshalType = this.ReadMarshalType( definition.GetMarshallingDescriptor() );

            // Fields mapped to data in the image have an RVA. The number of bytes read comes from
            // the field type's value size. For example, a 16-byte value type at RVA 0x4000 reads
            // 16 bytes from the file position that address maps to. A field whose type has no
            // positive size keeps no initial value.
            int rva = definition.GetRelativeVirtualAddress();
            if ( rva != 0 && field.FieldType?.GetValueSize() is int size && size > 0 )
                field.InitialValue = new DataSectionDeclaration( this.GetDataSectionKind( rva ), this.ReadData( rva, size ) );

            return field;
        }

        private MethodDefDeclaration ReadMethod( MethodDefinitionHandle handle )
        {
            MethodDefinition definition = this.metadata.GetMethodDefinition( handle );
            MethodDefDeclaration method = new MethodDefDeclaration
            {
                Name = this.GetString( definition.Name ),
                Attributes = definition.Attributes,
                ImplementationAttributes = definition.ImplAttributes,
                BodyRva = definition.RelativeVirtualAddress
            };

            this.Register( method, handle );
            this.ReadGenericParameters( definition.GetGenericParameters(), method.GenericParameters, GenericParameterKind.Method );

            MethodSignature signature = this.ReadMethodSignature( definition.Signature );
            // The calling convention comes from the signature blob, not from the MethodDef row.
            method.CallingConvention = signature.CallingConvention;

            // The rows of the Param table give names and attributes; a parameter without a row has none.
            Dictionary<int, ParameterHandle> rows = new Dictionary<int, ParameterHandle>();
            // Sequence 0 is the return value, and 1 to n are the parameters in order. If two rows
            // share a sequence number, the later row wins.
            foreach ( ParameterHandle parameterHandle in definition.GetParameters() )
                rows[this.metadata.GetParameter( parameterHandle ).SequenceNumber] = parameterHandle;

            // For example, with `int F(string s)` and Param rows for sequences 0 and 1, the return
            // parameter gets ordinal -1 and the row-0 attributes, and `s` gets ordinal 0 and its
            // name from row 1.
            method.ReturnParameter = this.ReadParameter( rows, 0, signature.ReturnType );
            for ( int i = 0; i < signature.ParameterTypes.Count; i++ )
                method.Parameters.Add( this.ReadParameter( rows, i + 1, signature.ParameterTypes[i] ) );

            this.ReadPermissions( definition.GetDeclarativeSecurityAttributes(), method.PermissionSets );

            // The import's Module is nil when the method has no ImplMap row, so only P/Invoke
            // methods get a PInvokeMap. The module reference was registered earlier in Read.
            MethodImport import = definition.GetImport();
            if ( !import.Module.IsNil )
            {
                method.PInvokeMap = new PInvokeMap
                {
                    Attributes = (PInvokeAttributes) (int) import.Attributes,
                    MethodName = this.GetString( import.Name ),
                    Module = this.Get<ModuleRefDeclaration>( import.Module )
                };
            }

            return method;
        }

        /// <summary>
        /// The ordinal is sequence minus one, so the return value gets -1. Only parameters that
        /// have a Param row are registered. Those without one have no token, a null name, and
        /// default attributes.
        /// </summary>
        private ParameterDeclaration ReadParameter( Dictionary<int, ParameterHandle> rows, int sequence, ITypeSignature type )
        {
            ParameterDeclaration parameter = new ParameterDeclaration( sequence - 1, null, type );
            if ( rows.TryGetValue( sequence, out ParameterHandle handle ) )
            {
                Parameter row = this.metadata.GetParameter( handle );
                parameter.Name = this.GetString( row.Name );
                parameter.Attributes = row.Attributes;
                if ( !row.GetDefaultValue().IsNil )
                    parameter.DefaultValue = this.ReadConstant( row.GetDefaultValue() );
                if ( !row.GetMarshallingDescriptor().IsNil )
                    parameter.MarshalType = this.ReadMarshalType( row.GetMarshallingDescriptor() );

                this.Register( parameter, handle );
            }

            return parameter;
        }

        private PropertyDeclaration ReadProperty( PropertyDefinitionHandle handle )
        {
            PropertyDefinition definition = this.metadata.GetPropertyDefinition( handle );
            PropertyDeclaration property = new PropertyDeclaration { Name = this.GetString( definition.Name ), Attributes = definition.Attributes };
            this.Register( property, handle );

            // A property signature has the shape of a method signature. The return type is the
            // property type, and the parameters are the indexer parameters, if any.
            MethodSignature signature = this.ReadMethodSignature( definition.Signature );
            property.PropertyType = signature.ReturnType;
            // Clearing the bits of CallingConventionMask keeps only the flag bits of the signature
            // header.
            property.CallingConvention = signature.CallingConvention & ~CallingConvention.CallingConventionMask;
            foreach ( ITypeSignature parameterType in signature.ParameterTypes )
                property.Parameters.Add( parameterType );
            if ( !definition.GetDefaultValue().IsNil )
                property.DefaultValue = this.ReadConstant( definition.GetDefaultValue() );

            // Every accessor is a MethodDef. All of them were registered in the first pass of
            // ReadTypeMembers, before properties are read in the second pass.
            PropertyAccessors accessors = definition.GetAccessors();
            this.AddSemantic( property, MethodSemantics.Getter, accessors.Getter );
            this.AddSemantic( property, MethodSemantics.Setter, accessors.Setter );
            foreach ( MethodDefinitionHandle other in accessors.Others )
                this.AddSemantic( property, MethodSemantics.Other, other );

            return property;
        }

        /// <summary>
        /// Shared by properties and events. A nil accessor, such as a missing setter, adds nothing.
        /// </summary>
        private void AddSemantic( MethodGroupDeclaration group, MethodSemantics semantic, MethodDefinitionHandle accessor )
        {
            if ( !accessor.IsNil )
                group.Members.Add( new MethodSemanticDeclaration( semantic, this.Get<MethodDefDeclaration>( accessor ) ) );
        }

        /// <summary>
        /// Reads the events of a type (their collection loads when first read).
        /// </summary>
        public void ImportEvents( TypeDefDeclaration typeDef )
        {
            // The type's stored token is converted back into a handle to reach its row. This only
            // holds for a type read from this file, whose token is still the one the file gave it.
            TypeDefinition definition = this.metadata.GetTypeDefinition( (TypeDefinitionHandle) MetadataTokens.EntityHandle( (int) typeDef.MetadataToken.Value ) );
            EventDefinitionHandleCollection handles = definition.GetEvents();
            // The collection is filled between BeginImport, which gets the number of rows in
            // advance, and EndImport.
            typeDef.Events.BeginImport( handles.Count );
            foreach ( EventDefinitionHandle handle in handles )
            {
                EventDefinition eventDefinition = this.metadata.GetEventDefinition( handle );
                EventDeclaration @event = new EventDeclaration
                {
                    Name = this.GetString( eventDefinition.Name ),
                    Attributes = eventDefinition.Attributes,
                    EventType = this.Get<ITypeSignature>( eventDefinition.Type )
                };

                this.Register( @event, handle );
                EventAccessors accessors = eventDefinition.GetAccessors();
                this.AddSemantic( @event, MethodSemantics.AddOn, accessors.Adder );
                this.AddSemantic( @event, MethodSemantics.RemoveOn, accessors.Remover );
                this.AddSemantic( @event, MethodSemantics.Fire, accessors.Raiser );
                foreach ( MethodDefinitionHandle other in accessors.Others )
                    this.AddSemantic( @event, MethodSemantics.Other, other );

                typeDef.Events.Add( @event );
                // Event attributes are read here, after the event is registered and added, because
                // the module-wide attribute pass skips every attribute whose parent is an event.
                this.ReadCustomAttributes( @event, eventDefinition.GetCustomAttributes() );
            }

            typeDef.Events.EndImport();
        }

        private void ReadMemberRefs()
        {
            foreach ( MemberReferenceHandle handle in this.metadata.MemberReferences )
            {
                MemberReference reference = this.metadata.GetMemberReference( handle );
                string name = this.GetString( reference.Name );
                // The parent can be a TypeRef, TypeSpec, TypeDef, ModuleRef or MethodDef. A
                // reference whose parent matches none of the cases below is still registered, but
                // is added to no collection.
                IMetadataDeclaration parent = this.Get<IMetadataDeclaration>( reference.Parent );

                // The kind comes from the header byte of the member's signature blob, not from the
                // parent.
                if ( reference.GetKind() == MemberReferenceKind.Field )
                {
                    FieldRefDeclaration fieldRef = this.Register( new FieldRefDeclaration { Name = name }, handle );
                    fieldRef.FieldType = this.ReadFieldSignature( reference.Signature );
                    switch ( parent )
                    {
                        case TypeRefDeclaration typeRef:
                            typeRef.FieldRefs.Add( fieldRef );
                            break;
                        case TypeSpecDeclaration typeSpec:
                            typeSpec.FieldRefs.Add( fieldRef );
                            break;
                        case TypeDefDeclaration typeDef:
                            typeDef.FieldRefs.Add( fieldRef );
                            break;
                        case ModuleRefDeclaration moduleRef:
                            moduleRef.FieldRefs.Add( fieldRef );
                            break;
                    }
                }
                else
                {
                    MethodRefDeclaration methodRef = this.Register( new MethodRefDeclaration { Name = name }, handle );
                    MethodSignature signature = this.ReadMethodSignature( reference.Signature );
                    methodRef.CallingConvention = signature.CallingConvention;
                    methodRef.ReturnType = signature.ReturnType;
                    methodRef.GenericParameterCount = signature.GenericParameterCount;
                    foreach ( ITypeSignature parameterType in signature.ParameterTypes )
                        methodRef.ParameterTypes.Add( parameterType );

                    // A call site with a variable argument list: its variable parameters follow the fixed ones.
                    if ( signature.VariableParameterTypes.Count > 0 )
                    {
                        // For example, a call site with two fixed parameters and one extra
                        // argument sets VariableParametersStart to 2 and ends with three parameter
                        // types.
                        methodRef.VariableParametersStart = methodRef.ParameterTypes.Count;
                        foreach ( ITypeSignature parameterType in signature.VariableParameterTypes )
                            methodRef.ParameterTypes.Add( parameterType );
                    }

                    switch ( parent )
                    {
                        case TypeRefDeclaration typeRef:
                            typeRef.MethodRefs.Add( methodRef );
                            break;
                        case TypeSpecDeclaration typeSpec:
                            typeSpec.MethodRefs.Add( methodRef );
                            break;
                        case TypeDefDeclaration typeDef:
                            typeDef.MethodRefs.Add( methodRef );
                            break;
                        case ModuleRefDeclaration moduleRef:
                            moduleRef.MethodRefs.Add( methodRef );
                            break;
                        // Per ECMA-335, a MemberRef whose parent is a MethodDef describes a call
                        // site of a vararg method defined in this module.
                        case MethodDefDeclaration varargMethod:
                            varargMethod.MethodRefs.Add( methodRef );
                            break;
                    }
                }
            }

            // Overrides name their implemented method by a definition or a reference: now all are read.
            for ( int row = 1; row <= this.metadata.GetTableRowCount( TableIndex.MethodImpl ); row++ )
            {
                MethodImplementationHandle handle = MetadataTokens.MethodImplementationHandle( row );
                // The MethodImplementationDeclaration was registered under this token by
                // ReadTypeMembers. Its MethodDeclaration column can be a MethodDef or a MemberRef,
                // and both kinds are registered by now.
                this.Get<MethodImplementationDeclaration>( handle ).ImplementedMethod =
                    this.Get<IMethod>( this.metadata.GetMethodImplementation( handle ).MethodDeclaration );
            }
        }

        /// <summary>
        /// Runs after ReadMemberRefs, because the generic method being instantiated can be a
        /// MethodDef or a MemberRef. Each instantiation is attached to that method.
        /// </summary>
        private void ReadMethodSpecs()
        {
            for ( int row = 1; row <= this.metadata.GetTableRowCount( TableIndex.MethodSpec ); row++ )
            {
                MethodSpecificationHandle handle = MetadataTokens.MethodSpecificationHandle( row );
                MethodSpecification specification = this.metadata.GetMethodSpecification( handle );
                MethodSpecDeclaration methodSpec = this.Register( new MethodSpecDeclaration(), handle );
                foreach ( ITypeSignature argument in this.ReadMethodSpecArguments( specification.Signature ) )
                    methodSpec.GenericArguments.Add( argument );

                switch ( this.Get<IMetadataDeclaration>( specification.Method ) )
                {
                    case MethodDefDeclaration methodDef:
                        methodDef.MethodSpecs.Add( methodSpec );
                        break;
                    case MethodRefDeclaration methodRef:
                        methodRef.MethodSpecs.Add( methodSpec );
                        break;
                }
            }
        }

        private void ReadCustomAttributes()
        {
            // A single pass over the whole CustomAttribute table, which holds the attributes of
            // every parent kind.
            foreach ( CustomAttributeHandle handle in this.metadata.CustomAttributes )
            {
                CustomAttribute attribute = this.metadata.GetCustomAttribute( handle );

                // The attributes of events are read with the events.
                if ( attribute.Parent.Kind == HandleKind.EventDefinition )
                    continue;

                // An attribute whose parent has no registered declaration of a matching type is
                // skipped without an error.
                if ( this.Get<MetadataDeclaration>( attribute.Parent ) is { } parent )
                    parent.CustomAttributes.Add( this.ReadCustomAttribute( handle, attribute ) );
            }
        }

        private void ReadCustomAttributes( MetadataDeclaration parent, CustomAttributeHandleCollection handles )
        {
            foreach ( CustomAttributeHandle handle in handles )
                parent.CustomAttributes.Add( this.ReadCustomAttribute( handle, this.metadata.GetCustomAttribute( handle ) ) );
        }

        /// <summary>
        /// The constructor token is a MethodDef or a MemberRef. The value blob is kept raw and is
        /// not decoded here.
        /// </summary>
        private CustomAttributeDeclaration ReadCustomAttribute( CustomAttributeHandle handle, CustomAttribute attribute )
        {
            CustomAttributeDeclaration declaration = new CustomAttributeDeclaration
            {
                Constructor = this.Get<IMethod>( attribute.Constructor ), Blob = this.GetBlob( attribute.Value )
            };

            return this.Register( declaration, handle );
        }

        /// <summary>
        /// Gets the declaration of a file of the assembly, made when first named.
        /// </summary>
        private ManifestFileDeclaration GetFile( AssemblyFileHandle handle )
        {
            // Memoised by token, so a file named by several resources or exported types gets a
            // single declaration.
            ManifestFileDeclaration file = this.Get<ManifestFileDeclaration>( handle );
            if ( file == null )
            {
                AssemblyFile row = this.metadata.GetAssemblyFile( handle );
                file = this.Register(
                    new ManifestFileDeclaration { Name = this.GetString( row.Name ), HasMetadata = row.ContainsMetadata, Hash = this.GetBlob( row.HashValue ) },
                    handle );
            }

            return file;
        }

        private void ReadManifestResources()
        {
            // Resources belong to the manifest, so a module without one reads none.
            if ( this.module.AssemblyManifest == null )
                return;

            foreach ( ManifestResourceHandle handle in this.metadata.ManifestResources )
            {
                ManifestResource resource = this.metadata.GetManifestResource( handle );
                ManifestResourceDeclaration declaration = new ManifestResourceDeclaration
                {
                    Name = this.GetString( resource.Name ), Attributes = resource.Attributes
                };

                // A nil implementation means the resource is embedded in this file. It is mapped
                // to ModuleDefinition so that it reaches the default case.
                switch ( resource.Implementation.IsNil ? HandleKind.ModuleDefinition : resource.Implementation.Kind )
                {
                    case HandleKind.AssemblyReference:
                        declaration.Implementation = this.Get<AssemblyRefDeclaration>( resource.Implementation );
                        // For a resource held elsewhere, the offset is stored as it is, and no
                        // bytes are read from this image.
                        declaration.FileOffset = (int) resource.Offset;
                        break;
                    case HandleKind.AssemblyFile:
                        declaration.Implementation = this.GetFile( (AssemblyFileHandle) resource.Implementation );
                        declaration.FileOffset = (int) resource.Offset;
                        break;
                    default:
                        // For an embedded resource, the offset is relative to the CLI resources
                        // directory.
                        declaration.ContentBytes = this.ReadResource( resource.Offset );
                        break;
                }

                this.module.AssemblyManifest.Resources.Add( this.Register( declaration, handle ) );
            }
        }

        /// <summary>
        /// Reads the exported types of the manifest (their collection loads when first read).
        /// </summary>
        public void ImportExportedTypes()
        {
            // Reads through the manifest, so it expects a module that has an AssemblyManifest.
            ExportedTypeDeclarationCollection exportedTypes = this.module.AssemblyManifest.ExportedTypes;
            exportedTypes.BeginImport( this.metadata.ExportedTypes.Count );
            foreach ( ExportedTypeHandle handle in this.metadata.ExportedTypes )
                this.ReadExportedType( handle, exportedTypes );

            exportedTypes.EndImport();
        }

        private ExportedTypeDeclaration ReadExportedType( ExportedTypeHandle handle, ExportedTypeDeclarationCollection exportedTypes )
        {
            // Memoised by token, because a nested exported type reads its enclosing type first,
            // and the table walk may reach that type again later.
            ExportedTypeDeclaration existing = this.Get<ExportedTypeDeclaration>( handle );
            if ( existing != null )
                return existing;

            ExportedType exported = this.metadata.GetExportedType( handle );
            string name = this.GetString( exported.Name );
            string ns = this.GetString( exported.Namespace );
            ExportedTypeDeclaration declaration = new ExportedTypeDeclaration { Attributes = exported.Attributes };
            this.Register( declaration, handle );

            switch ( exported.Implementation.Kind )
            {
                // For a nested exported type, the implementation is its enclosing exported type.
                // The nested type takes the enclosing type's ForwardedTo and is added only to that
                // type's NestedTypes, not to the top-level collection, which is why this case
                // returns early.
                case HandleKind.ExportedType:
                    ExportedTypeDeclaration declaringType = this.ReadExportedType( (ExportedTypeHandle) exported.Implementation, exportedTypes );
                    declaration.ForwardedTo = declaringType.ForwardedTo;
                    declaration.Name = string.IsNullOrEmpty( ns ) ? name : ns + "." + name;
                    declaringType.NestedTypes.Add( declaration );
                    return declaration;
                case HandleKind.AssemblyReference:
                    // A top-level type forwarded to another assembly points at a reference
                    // registered by ReadAssemblyRefs.
                    declaration.ForwardedTo = this.Get<AssemblyRefDeclaration>( exported.Implementation );
                    declaration.Name = string.IsNullOrEmpty( ns ) ? name : ns + "." + name;
                    break;
                case HandleKind.AssemblyFile:
                    // A type defined in another file of the same assembly points at that file's
                    // declaration.
                    declaration.Implementation = this.GetFile( (AssemblyFileHandle) exported.Implementation );
                    declaration.Name = string.IsNullOrEmpty( ns ) ? name : ns + "." + name;
                    break;
                default:
                    declaration.Name = string.IsNullOrEmpty( ns ) ? name : ns + "." + name;
                    break;
            }

            exportedTypes.Add( declaration );
            return declaration;
        }

        private SerializedValue ReadConstant( ConstantHandle handle )
        {
            Constant constant = this.metadata.GetConstant( handle );
            // The constant's blob is decoded by the type code stored in its Constant row.
            return this.ReadConstantValue( constant.TypeCode, this.metadata.GetBlobReader( constant.Value ) );
        }

        /// <summary>
        /// Gets the position in the file of a relative virtual address.
        /// </summary>
        internal int GetFileOffset( int rva )
        {
            // Finds the section whose virtual range holds the address. For example, RVA 0x2050 in
            // a section at virtual address 0x2000 with raw data at 0x400 maps to file position
            // 0x450. The range end uses the larger of the virtual size and the raw size.
            foreach ( SectionHeader section in this.peReader.PEHeaders.SectionHeaders )
            {
                if ( rva >= section.VirtualAddress && rva < section.VirtualAddress + Math.Max( section.VirtualSize, section.SizeOfRawData ) )
                    return rva - section.VirtualAddress + section.PointerToRawData;
            }

            // An address that falls in no section is reported as a malformed image.
            throw new BadImageFormatException( string.Format( "The address 0x{0:x} is in no section of the file.", rva ) );
        }

        private byte[] ReadData( int rva, int size )
        {
            int offset = this.GetFileOffset( rva );
            // The length is clamped to the bytes left in the image after the offset.
            byte[] data = new byte[Math.Min( size, this.image.Length - offset )];
            Array.Copy( this.image, offset, data, 0, data.Length );
            return data;
        }

        private byte[] ReadResource( long offset )
        {
            DirectoryEntry resources = this.peReader.PEHeaders.CorHeader.ResourcesDirectory;
            // The resource's offset is added to the file position of the resources directory. The
            // entry starts with a 32-bit length read by BitConverter, and the content follows it.
            // For example, with the directory at 0x2000 and offset 0x10, the length is read at
            // 0x2010 and the content starts at 0x2014.
            int position = this.GetFileOffset( resources.RelativeVirtualAddress ) + (int) offset;
            int length = BitConverter.ToInt32( this.image, position );
            byte[] content = new byte[length];
            Array.Copy( this.image, position + 4, content, 0, length );
            return content;
        }

        /// <summary>
        /// Disposes the PEReader. The metadata reader depends on it, so nothing may be read after
        /// this call, lazy imports included.
        /// </summary>
        public void Dispose() => this.peReader.Dispose();
    }
}
