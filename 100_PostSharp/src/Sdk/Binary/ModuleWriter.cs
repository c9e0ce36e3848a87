/*
 * Builds the metadata tables of an output module from its declaration tree and fills the method
 * bodies and field data that those tables point to. Prepare sizes every table and pins one zeroed
 * intermediate buffer for them. It then gives tokens to type definitions and their members in emit
 * order and writes the rows for the module, assembly, types and members. References to types,
 * members, assemblies and modules are mapped, and their rows written, the first time something
 * needs them. Blob columns go through the metadata writer with per-kind caches whose comparers
 * decide which signatures count as equal. The intermediate tables feed WriteMethodBodies, so it
 * runs before WriteMetadataTables or SetCompressedTables drop them, and WriteDataSection patches
 * the compact tables those produce.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using PostSharp.Extensibility;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.SerializationTypes;
using PostSharp.Sdk.Utilities;
using TokenType = PostSharp.Sdk.CodeModel.TokenType;
using CallingConvention = PostSharp.Sdk.CodeModel.CallingConvention;

namespace PostSharp.Sdk.Binary
{
    [Obfuscation(Exclude = true)]
    internal sealed class ModuleWriter : IMetadataTablesBuilder, IDisposable
    {
        /// <summary>
        /// Upper bound passed to the metadata writer for one signature blob; 536870911 equals 2^29
        /// - 1.
        /// </summary>
        private const int signatureMaxSize = 536870911;

        /// <summary>
        /// Initial reservation, in bytes, passed together with signatureMaxSize whenever a
        /// signature blob is written.
        /// </summary>
        private const int signatureReserveSize = 255;

        /// <summary>
        /// Maps each declaration to its token in the output module and back; created in Prepare
        /// from the computed table sizes and used by every step that allocates or looks up tokens.
        /// </summary>
        private MetadataDeclarationMapping mapping;

        /// <summary>
        /// Raw address of the pinned intermediate array; reset to zero when the handle is freed.
        /// </summary>
        private IntPtr intermediateBuffer;
        /// <summary>
        /// Keeps the intermediate array pinned while the tables write through its address; freed in
        /// WriteMetadataTables or SetCompressedTables, and GCHandle.Free throws if called on an
        /// already freed handle.
        /// </summary>
        private GCHandle intermediateBufferHandle;
        /// <summary>
        /// Intermediate tables, created in Prepare with every heap index four bytes wide; set to
        /// null after compression, so every method writing rows through them must run before that.
        /// </summary>
        private MetadataTables tables;
        /// <summary>
        /// Blob offsets of field signatures keyed by field type under TypeComparer; shared by
        /// FieldDef rows and field MemberRef rows.
        /// </summary>
        private readonly Dictionary<ITypeSignature, uint> fieldSignatures = new Dictionary<ITypeSignature, uint>( TypeComparer.GetInstance() );
        /// <summary>
        /// StandAloneSig tokens of local constant signatures, one row per distinct type under
        /// TypeComparer.
        /// </summary>
        private readonly Dictionary<ITypeSignature, MetadataToken> constantSignatureTokens = new Dictionary<ITypeSignature, MetadataToken>( TypeComparer.GetInstance() );
        /// <summary>
        /// StandAloneSig tokens of local variable signatures, compared as whole lists of types
        /// through TypeComparer.
        /// </summary>
        private readonly Dictionary<IList<ITypeSignature>, MetadataToken> localVariableSignatureTokens = new Dictionary<IList<ITypeSignature>, MetadataToken>( TypeComparer.GetInstance() );
        /// <summary>
        /// Blob offsets of marshalling descriptors shared by field and parameter FieldMarshal rows.
        /// </summary>
        private readonly Dictionary<MarshalType, uint> marshalTypes = new Dictionary<MarshalType, uint>( MarshalTypeComparer.GetInstance() );
        /// <summary>
        /// Blob offsets of method signatures; the same cache serves MethodDef rows, method
        /// MemberRefs and standalone method signatures.
        /// </summary>
        private readonly Dictionary<IMethodSignature, uint> methodSignatureOffsets = new Dictionary<IMethodSignature, uint>( MethodSignatureComparer.GetInstance(true) );
        /// <summary>
        /// StandAloneSig tokens for method signatures reached through GetMappedDeclarationToken, so
        /// signatures equal under the comparer share one row.
        /// </summary>
        private readonly Dictionary<IMethodSignature, MetadataToken> standaloneMethodSignatureTokens = new Dictionary<IMethodSignature, MetadataToken>( MethodSignatureComparer.GetInstance(true) );
        /// <summary>
        /// Blob offsets of MethodSpec instantiations, compared by calling convention and generic
        /// arguments only.
        /// </summary>
        private readonly Dictionary<MethodSpecDeclaration, uint> methodSpecInstantiations = new Dictionary<MethodSpecDeclaration, uint>( MethodSpecSignatureComparer.Instance );
        /// <summary>
        /// Blob offsets of property signatures, compared through PropertySignatureComparer.
        /// </summary>
        private readonly Dictionary<PropertyDeclaration, uint> propertySignatures = new Dictionary<PropertyDeclaration, uint>( PropertySignatureComparer.Instance );
        /// <summary>
        /// Blob offsets of Constant values for fields and parameters.
        /// </summary>
        private readonly Dictionary<SerializedValue, uint> serializedValues = new Dictionary<SerializedValue, uint>( SerializedValueComparer.GetInstance() );
        /// <summary>
        /// Blob offsets of TypeSpec signatures; unlike the other caches this one uses the default
        /// equality comparer of ITypeSignature.
        /// </summary>
        private readonly Dictionary<ITypeSignature, uint> typeSignatures = new Dictionary<ITypeSignature, uint>();


        /// <summary>
        /// Blob offsets of DeclSecurity permission sets.
        /// </summary>
        private readonly Dictionary<PermissionSetDeclaration, uint> permissionSetSerializations =
            new Dictionary<PermissionSetDeclaration, uint>( new PermissionSetSerializationComparer() );

        /// <summary>
        /// Blob offsets of custom attribute values keyed by their serialized bytes.
        /// </summary>
        private readonly Dictionary<BufferKey, uint> customAttributeSerializations = new Dictionary<BufferKey, uint>();
        /// <summary>
        /// Fields that received a FieldRVA row, keyed by field token, so WriteDataSection can find
        /// the initial value for each row.
        /// </summary>
        private readonly Dictionary<MetadataToken, FieldDefDeclaration> fieldsWithRva = new Dictionary<MetadataToken, FieldDefDeclaration>();
        /// <summary>
        /// Row counts computed by the first GetTableSizes call and returned unchanged afterwards.
        /// </summary>
        private int[] tableSizes;
        /// <summary>
        /// MethodDefs in the order their tokens were allocated; WriteMethodBodies writes bodies in
        /// this order.
        /// </summary>
        private List<MethodDefDeclaration> methodsOrderedByTargetToken;
       
        /// <summary>
        /// Final tables sized from the real row counts and heap sizes; WriteDataSection writes
        /// field RVAs into them.
        /// </summary>
        private MetadataTables compressedTables;
        /// <summary>
        /// Set by WriteMethodBodies before the main body loop; the thread-safe lookups throw until
        /// it is set, and afterwards the thread-safe mapping path throws rather than create a new
        /// row.
        /// </summary>
        private bool threadShared;
        /// <summary>
        /// Each delegate field holds a method group conversion created on first use and reused for
        /// every later blob of that kind.
        /// </summary>
        private WriteBlobHeapCallback<PropertyDeclaration> writePropertySignatureDelegate;
        private WriteBlobHeapCallback<ITypeSignature> writeTypeSignatureDelegate;
        private WriteBlobHeapCallback<ITypeSignature> writeFieldSignatureDelegate;
        private WriteBlobHeapCallback<MethodSpecDeclaration> writeMethodSpecInstantiationDelegate;
        private WriteBlobHeapCallback<IMethodSignature> writeMethodSignatureDelegate;
        private WriteBlobHeapCallback<SerializedValue> writeConstantSerializationDelegate;
        private WriteBlobHeapCallback<MarshalType> writeMarshalTypeWriteSignatureDelegate;
        private WriteBlobHeapCallback<PermissionSetDeclaration> writePermissionSetSerializationDelegate;
        private WriteBlobHeapCallback<BufferKey> writeBufferDelegate;
        private WriteBlobHeapCallback<IList<ITypeSignature>> writeLocalVariableSignatureDelegate;
        /// <summary>
        /// Shared throwing method created only when metadata-only output or WinRT projections are
        /// requested; null otherwise.
        /// </summary>
        private MethodDefDeclaration notImplementedMethodDef;

        /// <summary>
        /// Takes module and options from the PE writer and picks the MVID: the input module's GUID
        /// when it must be kept, otherwise Guid.Empty for deterministic output, otherwise a new
        /// random GUID.
        /// </summary>
        public ModuleWriter( PeWriter peWriter )
        {
            this.PeWriter = peWriter;
            this.Module = peWriter.Module;
            this.Options = peWriter.Options;
            this.Mvid = this.Options.ConserveModuleGuid
                            ? this.Module.ModuleGuid
                            : this.Options.Deterministic ? Guid.Empty : Guid.NewGuid();
        }

        public Guid Mvid { get; }

        public ModuleDeclaration Module { get; }

        public PeWriter PeWriter { get; }

        public IDebugWriter DebugWriter { get; private set; }

        public PeWriterOptions Options { get; }

        /// <summary>
        /// Disposes the debug writer, mapping and both table sets, each only if it exists.
        /// </summary>
        public void Dispose()
        {
            this.DebugWriter?.Dispose();
            this.mapping?.Dispose();
            this.tables?.Dispose();
            this.compressedTables?.Dispose();
        }

        /// <summary>
        /// Returns false only when debugging info is requested, a PDB path is given and the input
        /// module's debug reader yields no writer; otherwise returns true, with DebugWriter left
        /// null when nothing was requested.
        /// </summary>
        public bool CreateSymbolWriter( string pdbFile )
        {
            // Open the symbol writer, if any.
            if ( this.Options.EmitDebuggingInfo && pdbFile != null )
            {
                // Search for a symbol reader for output files.
                this.DebugWriter = this.Module.DebugReader.CreateWriter( this, pdbFile );

                return this.DebugWriter != null;
            }

            return true;
        }

        /// <summary>
        /// Builds every intermediate table row that does not depend on method bodies. Tables and
        /// mapping are sized before any row exists. Type definitions and their members get tokens
        /// before any of them is written, so the list columns form contiguous ranges. The module
        /// row is written before any type reference, so the Module scope is already mapped.
        /// mvidGuidToken receives the out value reported when the MVID is stored in the Module row.
        /// </summary>
        public void Prepare(out uint mvidGuidToken)
        {
            // Both modes can route method bodies to the shared stub, so the stub type and method
            // are added before the visit below sizes the tables.
            if ( this.Options.ApplyWinRtProjections || this.Options.MetadataOnly )
            {
                this.CreateNotImplementedMethodDef();

                // Make sure the Delegate type is in the type cache because we need it 
                // for finding the delegate constructor.
                this.Module.Cache.GetType( typeof(Delegate) );
            }

            if ( this.Options.ApplyWinRtProjections )
            {
                // Projections are resolved before the pre-compilation visit that counts rows.
                this.Module.ResolveWinRtProjections();
            }

            // Preprocess custom attributes having pseudo-custom attributes.
            using ( CoreBenchmark.ModuleWriter?.Measure( "ProcessPseudoCustomAttributes" ) )
            {
                // Pseudo-custom attributes are processed here; WriteCustomAttributes later skips
                // them.
                this.Module.ProcessPseudoCustomAttributes();
            }

            // Size all tables from the declaration tree.
            PreCompilationVisitor preCompilationVisitor = new PreCompilationVisitor( this.Module, this.Options.MetadataOnly );

            using ( CoreBenchmark.ModuleWriter?.Measure( "PreCompilationVisit" ) )
            {
                this.Module.PreCompilationVisit( preCompilationVisitor );
            }

            // Counts gathered from the visited declarations; the loop below adds the input
            // module's row counts for the listed tables.
            int[] newTableSizes = preCompilationVisitor.GetTableSizes();

            // Add existing tables from the input file.
            MetadataTableOrdinal[] tableOrdinals =
                {
                    MetadataTableOrdinal.Assembly, MetadataTableOrdinal.AssemblyRef, MetadataTableOrdinal.DeclSecurity, MetadataTableOrdinal.Event,
                    MetadataTableOrdinal.ExportedType, MetadataTableOrdinal.Field, MetadataTableOrdinal.File, MetadataTableOrdinal.GenericParam,
                    MetadataTableOrdinal.ManifestResource, MetadataTableOrdinal.MemberRef, MetadataTableOrdinal.Method, MetadataTableOrdinal.MethodSpec,
                    MetadataTableOrdinal.Module, MetadataTableOrdinal.ModuleRef, MetadataTableOrdinal.Property, MetadataTableOrdinal.TypeDef,
                    MetadataTableOrdinal.TypeRef, MetadataTableOrdinal.TypeSpec, MetadataTableOrdinal.DeclSecurity
                };

            // These sizes are capacities: each listed table gets room for the input rows plus the
            // visited ones, while the counts written out later come from the mapping.
            foreach ( MetadataTableOrdinal tableOrdinal in tableOrdinals )
            {
                newTableSizes[(int)tableOrdinal] += this.Module.Tables.GetTableSize( tableOrdinal );
            }

            // Create tables.
            this.tables = MetadataTables.GetInstance( this.PeWriter.MetadataWriter,
                                                      HeapSizes.LargeBlob |
                                                      HeapSizes.LargeGuid |
                                                      HeapSizes.LargeString,
                                                      newTableSizes );

            // Allocate declarations.
            this.mapping = new MetadataDeclarationMapping( this.Module, newTableSizes );

            // Assign memory.
            byte[] buffer = new byte[this.tables.TotalSize];

            // A new byte array is zero-initialized, so any column never set stays zero; pinning
            // lets the tables write through a raw address.
            this.intermediateBufferHandle = GCHandle.Alloc( buffer, GCHandleType.Pinned );
            this.intermediateBuffer = this.intermediateBufferHandle.AddrOfPinnedObject();
            // All intermediate tables now live inside this one buffer.
            this.tables.SetAddress( this.intermediateBuffer );

            // Keep the ordering.
            this.methodsOrderedByTargetToken = new List<MethodDefDeclaration>( this.mapping.GetTableSize( MetadataTableOrdinal.Method ) );

            // Allocate tokens that need to be allocated before everything.
            using ( CoreBenchmark.ModuleWriter?.Measure( "AllocTypeDefs" ) )
            {
                // Gives tokens to type definitions, fields, methods, parameters, properties,
                // events and generic parameters before any row is filled.
                this.AllocTypeDefs();
            }

            // Write tables.
            this.WriteModule(out mvidGuidToken);
            // Does nothing when the module has no assembly manifest.
            this.WriteAssemblyManifest();
            // With PreserveOrdering every assembly reference is mapped here in emit order;
            // otherwise references get tokens in the order the writes below first use them.
            if ( this.Options.PreserveOrdering )
            {
                this.WriteAssemblyRefs();
            }
            // Every module reference is written here in emit order, before P/Invoke maps or type
            // references can map one out of order.
            this.WriteModuleRefs();
            using ( CoreBenchmark.ModuleWriter?.Measure( "WriteTypeDefs" ) )
            {
                // Fills the rows whose tokens AllocTypeDefs reserved and maps every type and
                // member they reference.
                this.WriteTypeDefs();
            }
            using ( CoreBenchmark.ModuleWriter?.Measure( "WriteExternalTypes" ) )
            {
                this.WriteExternalTypes();
            }
            // Permission sets and custom attributes look up the output token of their parent, so
            // they run after types, members and references are mapped.
            this.WritePermissionSets();
            using ( CoreBenchmark.ModuleWriter?.Measure( "WriteCustomAttributes" ) )
            {
                this.WriteCustomAttributes();
            }
            // Resource data is not written for metadata-only output, so no ManifestResource rows
            // exist then.
            if ( !this.Options.MetadataOnly )
            {
                this.WriteManagedResources();
            }
        }

        /// <summary>
        /// Exported types need an assembly manifest; without one nothing is written.
        /// </summary>
        private void WriteExternalTypes()
        {
            if ( this.Module.AssemblyManifest == null )
            {
                return;
            }

            foreach ( ExportedTypeDeclaration exportedType in this.Module.AssemblyManifest.ExportedTypes )
            {
                this.WriteExternalType( exportedType );
            }
        }

        /// <summary>
        /// Fills the ExportedType row mapped for this declaration with a zero TypeDefId and its
        /// implementation token, which is written first if new. It then recurses into nested
        /// exported types in emit order.
        /// </summary>
        private void WriteExternalType( ExportedTypeDeclaration exportedType )
        {
            string name, ns;
            TypeNameHelper.SplitNamespace( exportedType.Name, out ns, out name );

            MetadataToken token = this.mapping.MapDeclaration( exportedType );
            MetadataRow row = this.tables.ExportedTypeTable.GetRow( token );
            this.tables.ExportedTypeFlagsColumn.SetValue( row, (int)exportedType.Attributes );
            this.tables.ExportedTypeTypeDefIdColumn.SetValue( row, 0 );
            this.tables.ExportedTypeTypeNameColumn.SetValue( row, name );
            this.tables.ExportedTypeTypeNamespaceColumn.SetValue( row, ns );
            this.tables.ExportedTypeImplementationColumn.SetValue( row, this.GetMappedResourceImplementationToken( exportedType.Implementation ) );

            foreach ( ExportedTypeDeclaration nestedType in exportedType.NestedTypes.GetByEmitOrder() )
            {
                this.WriteExternalType( nestedType );
            }
        }

        private void WriteManagedResources()
        {
            if ( this.Module.AssemblyManifest == null )
            {
                return;
            }

            foreach ( ManifestResourceDeclaration resource in this.Module.AssemblyManifest.Resources )
            {
                MetadataRow row = this.tables.ManifestResourceTable.AllocRow();

                // 1 and 2 are the Public and Private values of ManifestResourceAttributes.
                this.tables.ManifestResourceFlagsColumn.SetValue( row, resource.IsPublic ? 1 : 2 );
                this.tables.ManifestResourceNameColumn.SetValue( row, resource.Name );
                // A resource with an implementation lives in another file or assembly and keeps
                // its recorded offset; otherwise the PE writer writes the data and the offset it
                // returns goes in the row.
                if ( resource.Implementation != null )
                {
                    this.tables.ManifestResourceImplementationColumn.SetValue( row, this.GetMappedResourceImplementationToken( resource.Implementation ) );
                    this.tables.ManifestResourceOffsetColumn.SetValue( row, resource.FileOffset );
                }
                else
                {
                    this.tables.ManifestResourceOffsetColumn.SetValue( row, (int)this.PeWriter.WriteManagedResource( resource.WriteAction ) );
                }
            }
        }

        /// <summary>
        /// Maps a resource or exported-type implementation and writes its row only the first time
        /// it is mapped, so a file or assembly reference used many times is written once.
        /// ExportedType rows are left to WriteExternalType, and any other token type is an
        /// assertion failure.
        /// </summary>
        private MetadataToken GetMappedResourceImplementationToken( IManifestResourceImplementation implementation )
        {
            bool isNew;
            MetadataToken token;
            this.mapping.MapDeclaration( implementation,out token,out isNew );

            if ( isNew )
            {
                switch ( implementation.GetTokenType() )
                {
                    case TokenType.ExportedType:
                        // Do nothing.
                        break;
                    case TokenType.File:
                        this.WriteFile( (ManifestFileDeclaration)implementation, token );
                        break;
                    case TokenType.AssemblyRef:
                        this.WriteAssemblyRef( (AssemblyRefDeclaration)implementation, token );
                        break;
                    default:
                        throw new AssertionFailedException();
                }
            }

            return token;
        }

        /// <summary>
        /// Flag 0 marks a file containing metadata and 1 one without, the ContainsMetadata and
        /// ContainsNoMetadata values of the File table.
        /// </summary>
        private void WriteFile( ManifestFileDeclaration file, MetadataToken token )
        {
            MetadataRow row = this.tables.FileTable.GetRow(token);
            this.tables.FileFlagsColumn.SetValue(row, file.HasMetadata ? 0 : 1);
            this.tables.FileNameColumn.SetValue(row, file.Name);
            this.tables.FileHashValueColumn.SetValue(row, file.Hash);
        }

        /// <summary>
        /// Emits the tables stream: header, row counts of present tables, then rows copied from the
        /// intermediate tables into compact tables laid out directly in the output buffer. It must
        /// come after WriteMethodBodies and every other step writing through the intermediate
        /// tables, because they are dropped and the pinned buffer freed at the end.
        /// </summary>
        public unsafe void WriteMetadataTables( BufferWriter bufferWriter, HeapSizes heapSizes )
        {
            // Adjust the table counts to the real number of rows.
            int[] tableCounts = this.mapping.GetTableSizes();

            // Tables filled with AllocRow are not counted by the mapping, so a zero count falls
            // back to the rows actually allocated; a table with no rows keeps zero.
            for ( int i = 0; i < tableCounts.Length; i++ )
            {
                MetadataTable table = this.tables.Tables[i];

                if ( table != null && tableCounts[i] == 0 )
                {
                    tableCounts[i] = table.AllocatedRowsCount;
                }
            }

            // Write the header.
            bufferWriter.Reserve( sizeof(CorMetadataTablesHeader) + 256 );
            // The reservation covers the header plus 256 bytes, room for one 4-byte row count for
            // each of the 64 bits of the valid-tables mask.
            CorMetadataTablesHeader* header = (CorMetadataTablesHeader*)bufferWriter.Move( sizeof(CorMetadataTablesHeader) );
            header->HeapSizes = heapSizes;
            // Version 2.0 of the tables stream.
            header->MajorVersion = 2;
            header->MinorVersion = 0;
            header->Reserved2 = 16;
            header->SetValidTables( tableCounts );

            // Row counts follow the header in table order, one Int32 for each table with rows,
            // matching the bits set by SetValidTables.
            foreach ( int t in tableCounts )
            {
                if ( t > 0 )
                {
                    bufferWriter.WriteInt32( t );
                }
            }

            // A fixed mask of tables flagged as sorted, ANDed with ValidTables so only tables that
            // are present are flagged.
            header->SortedTables.Value = 0x16003301FA00L & header->ValidTables.Value;

            // Compress tables.
            this.compressedTables = MetadataTables.GetInstance( this.PeWriter.MetadataWriter, heapSizes, tableCounts, header->SortedTables );

            // The compact tables get their bytes straight from the output buffer, so the copy
            // below writes the final rows in place.
            byte* address = bufferWriter.Move( (int)this.compressedTables.TotalSize );
            this.compressedTables.SetAddress( (IntPtr)address );

            // Copy data.
            MetadataTables.Copy( this.tables, this.compressedTables );

            // Free tables. We won't need them anymore and it keeps memory pressure low.
            this.tables = null;
            // Frees the pin set up in Prepare; the intermediate array can now be collected.
            this.intermediateBufferHandle.Free();
            this.intermediateBuffer = IntPtr.Zero;
        }

        /// <summary>
        /// Writes the initial values of RVA fields of one section kind and stores each value's RVA
        /// in the compact FieldRVA table, so it runs after the tables are compressed. The RVA is
        /// the distance from where this call started plus rva: starting at buffer offset 100 with
        /// rva 0x2000, a value aligned to offset 104 gets 0x2004.
        /// </summary>
        public void WriteDataSection( BufferWriter bufferWriter, uint rva, DataSectionKind kind )
        {
            int bufferRva = (int)rva;
            int bufferOffset = bufferWriter.Offset;

            for ( int i = 0; i < this.compressedTables.FieldRVATable.RowCount; i++ )
            {
                // Alignment happens for every row, including rows of another section kind that
                // then write nothing.
                bufferWriter.Align( 8 );

                MetadataRow row = this.compressedTables.FieldRVATable.GetRow( i );
                MetadataToken fieldToken = this.compressedTables.FieldRVAFieldColumn.GetValue( row );

                // Every FieldRVA row was added with a matching fieldsWithRva entry in
                // WriteFieldDef, so the field is found by its token.
                FieldDefDeclaration fieldDefDeclaration = this.fieldsWithRva[fieldToken];
                if ( fieldDefDeclaration.InitialValue.SectionKind == kind )
                {
                    this.compressedTables.FieldRVARVAColumn.SetValue( row, (bufferWriter.Offset - bufferOffset) + bufferRva );

                    bufferWriter.Reserve( fieldDefDeclaration.InitialValue.Value.Length );
                    bufferWriter.WriteBytes( fieldDefDeclaration.InitialValue.Value );
                }
            }
        }

        /// <summary>
        /// Fills the single Module row: generation zero, the MVID chosen in the constructor and the
        /// module name.
        /// </summary>
        private void WriteModule(out uint mvidGuidToken)
        {
            MetadataToken token = this.mapping.MapDeclaration( this.Module );
            MetadataRow row = this.tables.ModuleTable.GetRow( token );
            this.tables.ModuleGenerationColumn.SetValue( row, (short) 0 );
            this.tables.ModuleMvidColumn.SetValue( row, this.Mvid, out mvidGuidToken, true );
            this.tables.ModuleNameColumn.SetValue( row, this.Module.Name );
            
            // Generation and EncId ar not supported.
        }

        /// <summary>
        /// Writes the Assembly row. The PublicKey flag is recomputed from whether a key exists
        /// rather than copied, and WinRT projection clears DisableJITCompileOptimizer. An
        /// overwritten name wins over the declared one, and the culture "neutral" is stored as
        /// null.
        /// </summary>
        private void WriteAssemblyManifest()
        {
            AssemblyManifestDeclaration assemblyManifest = this.Module.AssemblyManifest;

            if ( assemblyManifest == null )
            {
                return;
            }

            byte[] publicKey = assemblyManifest.GetPublicKey();

            AssemblyAttributes assemblyAttributes = assemblyManifest.Attributes & ~AssemblyAttributes.PublicKey;

            if ( publicKey != null )
            {
                assemblyAttributes |= AssemblyAttributes.PublicKey;
            }

            if ( this.Options.ApplyWinRtProjections )
            {
                assemblyAttributes &= ~AssemblyAttributes.DisableJITCompileOptimizer;
            }

            MetadataToken assemblyToken = this.mapping.MapDeclaration( assemblyManifest );
            MetadataRow row = this.tables.AssemblyTable.GetRow( assemblyToken );

            this.tables.AssemblyHashAlgIdColumn.SetValue( row, (int)assemblyManifest.HashAlgorithm );
            // Version parts are cast to ushort for the 16-bit columns.
            this.tables.AssemblyMajorVersionColumn.SetValue( row, (ushort)assemblyManifest.Version.Major );
            this.tables.AssemblyMinorVersionColumn.SetValue( row, (ushort)assemblyManifest.Version.Minor );
            this.tables.AssemblyBuildNumberColumn.SetValue( row, (ushort)assemblyManifest.Version.Build );
            this.tables.AssemblyRevisionNumberColumn.SetValue( row, (ushort)assemblyManifest.Version.Revision );
            this.tables.AssemblyFlagsColumn.SetValue( row, (int)assemblyAttributes );
            this.tables.AssemblyPublicKeyColumn.SetValue( row, publicKey );
            this.tables.AssemblyNameColumn.SetValue( row, assemblyManifest.OverwrittenName ?? assemblyManifest.Name );
            this.tables.AssemblyLocaleColumn.SetValue( row, assemblyManifest.Culture != "neutral" ? assemblyManifest.Culture : null );
        }

        /// <summary>
        /// Maps and writes every assembly reference in emit order; called only when ordering must
        /// be preserved.
        /// </summary>
        private void WriteAssemblyRefs()
        {
            foreach ( AssemblyRefDeclaration assemblyRef in this.Module.AssemblyRefs.GetByEmitOrder() )
            {
                MetadataToken token = this.mapping.MapDeclaration( assemblyRef );
                this.WriteAssemblyRef( assemblyRef, token );
            }
        }

        private void WriteModuleRefs()
        {
            foreach ( ModuleRefDeclaration moduleRef in this.Module.ModuleRefs.GetByEmitOrder() )
            {
                MetadataToken token = this.mapping.MapDeclaration( moduleRef );
                this.WriteModuleRef( moduleRef, token );
            }
        }

        /// <summary>
        /// Walks top-level types in emit order; AllocTypeDef recurses into nested ones.
        /// </summary>
        private void AllocTypeDefs()
        {
            foreach ( TypeDefDeclaration typeDef in this.Module.Types.GetByEmitOrder() )
            {
                this.AllocTypeDef( typeDef );
            }
        }

        /// <summary>
        /// Gives tokens to one type and everything it owns: generic parameters, fields, methods
        /// with their parameters, and PropertyMap and EventMap rows, then nested types. Each list
        /// column stores a first-to-last range, so these members must be mapped back to back here
        /// before any other code maps them.
        /// </summary>
        private void AllocTypeDef( TypeDefDeclaration type )
        {
            MetadataToken token = this.mapping.MapDeclaration( type );
            MetadataRow row = this.tables.TypeDefTable.GetRow( token );

            // Allocate generic parameters.
            this.AllocGenericParameters( type.GenericParameters );

            // Assign Field column.
            this.tables.TypeDefFieldListColumn.SetValueRange( row, this.mapping.MapDeclarations( TokenType.FieldDef, type.Fields.GetByEmitOrder() ) );

            // Assign Method column.
            MetadataToken firstMethodToken = MetadataToken.Null;
            // Both tokens stay null for a type without methods, and the method list column
            // receives that null range.
            MetadataToken lastMethodToken = MetadataToken.Null;
            foreach ( MethodDefDeclaration method in type.Methods.GetByEmitOrder() )
            {
                lastMethodToken = this.AllocMethodDef( method );

                if ( firstMethodToken.IsNull )
                {
                    firstMethodToken = lastMethodToken;
                }
            }

            this.tables.TypeDefMethodListColumn.SetValueRange( row, firstMethodToken, lastMethodToken );

            // Allocate a PropertyMap row.
            if ( type.Properties.Count > 0 )
            {
                // PropertyMap and EventMap rows exist only for types that have properties or
                // events.
                MetadataRow propertyMapRow = this.tables.PropertyMapTable.AllocRow();
                this.tables.PropertyMapParentColumn.SetValue( propertyMapRow, token );
                this.tables.PropertyMapPropertyListColumn.SetValueRange( propertyMapRow, this.mapping.MapDeclarations( TokenType.Property, type.Properties.GetByEmitOrder() ) );
            }

            // Allocate an [EventMap] row.
            if ( type.Events.Count > 0 )
            {
                MetadataRow eventMapRow = this.tables.EventMapTable.AllocRow();
                this.tables.EventMapParentColumn.SetValue( eventMapRow, token );
                this.tables.EventMapEventListColumn.SetValueRange( eventMapRow, this.mapping.MapDeclarations( TokenType.Event, type.Events.GetByEmitOrder() ) );
            }

            // Process nested types
            foreach ( TypeDefDeclaration nestedType in type.Types.GetByEmitOrder() )
            {
                // Nested types get their tokens after every member of the enclosing type, so their
                // TypeDef rows follow it.
                this.AllocTypeDef( nestedType );
            }
        }

        private void AllocGenericParameters( GenericParameterDeclarationCollection genericParameters )
        {
            foreach ( GenericParameterDeclaration genericParameter in genericParameters )
            {
                this.AllocGenericParameter( genericParameter );
            }
        }

        /// <summary>
        /// Maps a generic parameter and then its constraints, so constraint tokens follow their
        /// parameter in allocation order.
        /// </summary>
        private MetadataToken AllocGenericParameter( GenericParameterDeclaration genericParameter )
        {
            MetadataToken genericParameterToken = this.mapping.MapDeclaration( genericParameter );

            foreach ( GenericParameterConstraintDeclaration constraint in genericParameter.Constraints )
            {
                this.mapping.MapDeclaration( constraint );
            }

            return genericParameterToken;
        }

        /// <summary>
        /// Records the method for body writing, maps it, then maps the return parameter before the
        /// declared ones, so the ParamList range starts with the return row when one is needed.
        /// Parameters needing no row are skipped and leave the range unchanged.
        /// </summary>
        private MetadataToken AllocMethodDef( MethodDefDeclaration method )
        {
            this.methodsOrderedByTargetToken.Add( method );

            // Create a metadata token for this method.
            MetadataToken token = this.mapping.MapDeclaration( method );
            MetadataRow row = this.tables.MethodTable.GetRow( token );

            // Allocate parameters.
            MetadataToken firstParameterToken = MetadataToken.Null;
            MetadataToken lastParameterToken = MetadataToken.Null;

            this.AllocParameter( method.ReturnParameter, ref firstParameterToken, ref lastParameterToken );

            foreach ( ParameterDeclaration parameter in method.Parameters )
            {
                this.AllocParameter( parameter, ref firstParameterToken, ref lastParameterToken );
            }

            this.tables.MethodParamListColumn.SetValueRange( row, firstParameterToken, lastParameterToken );

            // Allocate generic parameters.
            this.AllocGenericParameters( method.GenericParameters );

            return token;
        }

        /// <summary>
        /// Top-level types pass a null parent, which tells WriteTypeDef to add no NestedClass row.
        /// </summary>
        private void WriteTypeDefs()
        {
            foreach ( TypeDefDeclaration type in this.Module.Types.GetByEmitOrder() )
            {
                this.WriteTypeDef( type, MetadataToken.Null );
            }
        }

        /// <summary>
        /// Fills the TypeDef row reserved by AllocTypeDef and adds ClassLayout and NestedClass rows
        /// when needed. It then writes the type's fields, methods, properties, events, generic
        /// parameters, interface implementations and nested types, mapping referenced types on the
        /// way.
        /// </summary>
        private void WriteTypeDef( TypeDefDeclaration type, MetadataToken parentToken )
        {
            MetadataToken typeToken = this.mapping.MapDeclaration( type );
            MetadataRow row = this.tables.TypeDefTable.GetRow( typeToken );

            string name, ns;
            TypeNameHelper.SplitNamespace( type.Name, out ns, out name );

            // Remove spurious flags
            TypeAttributes typeAttributes = type.Attributes;
            // With projections applied, the WindowsRuntime flag is cleared from the stored type
            // flags.
            if ( this.Options.ApplyWinRtProjections )
            {
                typeAttributes &= ~TypeAttributes.WindowsRuntime;
            }

            this.tables.TypeDefFlagsColumn.SetValue( row, (int)typeAttributes );
            this.tables.TypeDefNameColumn.SetValue( row, name );
            this.tables.TypeDefNamespaceColumn.SetValue( row, ns );

            // GetMappedType writes the TypeRef or TypeSpec row of the base type on its first use.
            this.tables.TypeDefExtendsColumn.SetValue( row, this.GetMappedType( type.BaseType ) );

            // A ClassLayout row is added when either alignment or size is nonzero; the other
            // column then holds zero.
            if ( type.ExplicitAlignment != 0 || type.ExplicitTypeSize != 0 )
            {
                MetadataRow classLayoutRow = this.tables.ClassLayoutTable.AllocRow();

                this.tables.ClassLayoutParentColumn.SetValue( classLayoutRow, typeToken );
                this.tables.ClassLayoutClassSizeColumn.SetValue( classLayoutRow, type.ExplicitTypeSize );
                this.tables.ClassLayoutPackingSizeColumn.SetValue( classLayoutRow, (ushort)type.ExplicitAlignment );
            }

            // Only nested types receive a non-null parent, and each gets one NestedClass row
            // linking it to its enclosing type.
            if ( !parentToken.IsNull )
            {
                MetadataRow nestedClassRow = this.tables.NestedClassTable.AllocRow();
                this.tables.NestedClassEnclosingClassColumn.SetValue( nestedClassRow, parentToken );
                this.tables.NestedClassNestedClassColumn.SetValue( nestedClassRow, typeToken );
            }

            foreach ( FieldDefDeclaration field in type.Fields.GetByEmitOrder() )
            {
                this.WriteFieldDef( field );
            }

            foreach ( MethodDefDeclaration method in type.Methods.GetByEmitOrder() )
            {
                this.WriteMethodDef( method, typeToken );
            }

            foreach ( PropertyDeclaration property in type.Properties.GetByEmitOrder() )
            {
                this.WriteProperty( property );
            }

            foreach ( EventDeclaration eventDeclaration in type.Events.GetByEmitOrder() )
            {
                this.WriteEvent( eventDeclaration );
            }

            foreach ( GenericParameterDeclaration genericParameter in type.GenericParameters )
            {
                this.WriteGenericParameter( genericParameter, typeToken );
            }

            foreach ( InterfaceImplementationDeclaration interfaceImplementation in type.InterfaceImplementations )
            {
                this.WriteInterfaceImplementation( interfaceImplementation, typeToken );
            }

            // Nested types are written with this type's token as parent, which produces their
            // NestedClass rows.
            foreach ( TypeDefDeclaration nestedType in type.Types.GetByEmitOrder() )
            {
                this.WriteTypeDef( nestedType, typeToken );
            }
        }

        private void WriteInterfaceImplementation( InterfaceImplementationDeclaration interfaceImplementation, MetadataToken parentToken )
        {
            // Mapped like the other declarations, so that the custom attributes of the implementation find its row.
            MetadataRow row = this.tables.InterfaceImplTable.GetRow( this.mapping.MapDeclaration( interfaceImplementation ) );
            this.tables.InterfaceImplClassColumn.SetValue( row, parentToken );
            this.tables.InterfaceImplInterfaceColumn.SetValue( row, this.GetMappedType( interfaceImplementation.ImplementedInterface ) );
        }

        /// <summary>
        /// The owner column takes the type or method token passed in, the number column the
        /// ordinal, and each constraint row gets this parameter's token as its owner.
        /// </summary>
        private void WriteGenericParameter( GenericParameterDeclaration genericParameter, MetadataToken parentToken )
        {
            MetadataToken token = this.mapping.MapDeclaration( genericParameter );
            MetadataRow row = this.tables.GenericParamTable.GetRow( token );

            this.tables.GenericParamOwnerColumn.SetValue( row, parentToken );
            this.tables.GenericParamFlagsColumn.SetValue( row, (ushort)(int)genericParameter.Attributes );
            this.tables.GenericParamNameColumn.SetValue( row, genericParameter.Name );
            this.tables.GenericParamNumberColumn.SetValue( row, (ushort)genericParameter.Ordinal );

            foreach ( GenericParameterConstraintDeclaration constraint in genericParameter.Constraints )
            {
                this.WriteGenericParameterConstraint( constraint, token );
            }
        }

        private void WriteGenericParameterConstraint( GenericParameterConstraintDeclaration genericParameterConstraint, MetadataToken parentToken )
        {
            MetadataRow row = this.tables.GenericParamConstraintTable.GetRow( this.mapping.MapDeclaration( genericParameterConstraint ) );

            this.tables.GenericParamConstraintOwnerColumn.SetValue( row, parentToken );
            // The constraint type is mapped, and written if new, before its token is stored.
            this.tables.GenericParamConstraintConstraintColumn.SetValue( row, this.GetMappedType( (IType)genericParameterConstraint.ConstraintType ) );
        }

        /// <summary>
        /// Writes the Event row with its mapped event type, then one MethodSemantics row per
        /// accessor.
        /// </summary>
        private void WriteEvent( EventDeclaration eventDeclaration )
        {
            MetadataToken eventToken = this.mapping.MapDeclaration( eventDeclaration );
            MetadataRow row = this.tables.EventTable.GetRow( eventToken );

            this.tables.EventEventFlagsColumn.SetValue( row, (ushort)(int)eventDeclaration.Attributes );
            this.tables.EventEventTypeColumn.SetValue( row, this.GetMappedType( (IType)eventDeclaration.EventType ) );
            this.tables.EventNameColumn.SetValue( row, eventDeclaration.Name );

            this.WriteMethodSemantics( eventDeclaration, eventToken );
        }

        /// <summary>
        /// Each member becomes a MethodSemantics row linking its accessor method to the event or
        /// property token; accessor MethodDefs already have tokens from allocation.
        /// </summary>
        private void WriteMethodSemantics( MethodGroupDeclaration methodGroup, MetadataToken parentToken )
        {
            foreach ( MethodSemanticDeclaration semantic in methodGroup.Members )
            {
                MetadataToken methodToken = this.mapping.MapDeclaration( semantic.Method );
                MetadataRow methodSemanticsRow = this.tables.MethodSemanticsTable.AllocRow();
                this.tables.MethodSemanticsAssociationColumn.SetValue( methodSemanticsRow, parentToken );
                this.tables.MethodSemanticsMethodColumn.SetValue( methodSemanticsRow, methodToken );
                this.tables.MethodSemanticsSemanticColumn.SetValue( methodSemanticsRow, (ushort)(int)semantic.Semantic );
            }
        }

        private void WriteProperty( PropertyDeclaration property )
        {
            MetadataToken propertyToken = this.mapping.MapDeclaration( property );
            MetadataRow row = this.tables.PropertyTable.GetRow( propertyToken );

            this.tables.PropertyPropFlagsColumn.SetValue( row, (ushort)(int)property.Attributes );
            this.tables.PropertyNameColumn.SetValue( row, property.Name );
            // The signature blob comes from WritePropertySignature and is cached through
            // PropertySignatureComparer.
            this.SetMetadataColumnBlob( property, row, this.tables.PropertyTypeColumn, this.propertySignatures,
                                        this.writePropertySignatureDelegate ?? (this.writePropertySignatureDelegate = this.WritePropertySignature) );

            this.WriteMethodSemantics( property, propertyToken );
        }

        /// <summary>
        /// Uses the method signature layout with the Property flag ORed into the calling
        /// convention; this overload adds no Generic flag.
        /// </summary>
        private void WritePropertySignature( BufferWriter writer, PropertyDeclaration property )
        {
            this.WriteMethodSignature( writer, property, property.CallingConvention | CallingConvention.Property );
        }

        /// <summary>
        /// Each signature type writes itself, calling back into this writer for the tokens it
        /// refers to.
        /// </summary>
        private void WriteTypeSignature( BufferWriter writer, ITypeSignature type )
        {
            ((ITypeSignatureInternal)type).Write( writer, this );
        }

        /// <summary>
        /// Fills the MethodDef row reserved during allocation, then writes its parameters, generic
        /// parameters, MethodImpl rows and P/Invoke map; the RVA column is set later by
        /// WriteMethodBody.
        /// </summary>
        private void WriteMethodDef( MethodDefDeclaration method, MetadataToken parentToken )
        {
            MetadataToken token = this.mapping.MapDeclaration( method );
            MetadataRow row = this.tables.MethodTable.GetRow( token );

            this.tables.MethodNameColumn.SetValue( row, method.Name );

            this.SetMetadataColumnBlob( method, row, this.tables.MethodSignatureColumn, this.methodSignatureOffsets,
                                        this.writeMethodSignatureDelegate ?? (this.writeMethodSignatureDelegate = this.WriteMethodSignature) );

            MethodImplAttributes implementationAttributes = method.ImplementationAttributes;
            MethodAttributes attributes = method.Attributes;

            if ( this.Options.MetadataOnly || this.Options.ApplyWinRtProjections )
            {
                // In metadata-only or WinRT output, non-delegate methods with all code type bits
                // set, or methods that may carry a body, are stored as IL, matching
                // WriteMethodBody, which gives them a real body or the stub. A P/Invoke method
                // without a map loses PinvokeImpl and becomes an internal call.
                if ( ((implementationAttributes & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.CodeTypeMask && !method.DeclaringType.IsDelegate())
                     || method.MayHaveBody )
                {
                    implementationAttributes = MethodImplAttributes.IL;
                }
                else if ( (attributes & MethodAttributes.PinvokeImpl) != 0 && method.PInvokeMap == null )
                {
                    attributes &= ~MethodAttributes.PinvokeImpl;
                    implementationAttributes = MethodImplAttributes.InternalCall;
                }
            }

            this.tables.MethodFlagsColumn.SetValue( row, (ushort)(int)attributes );
            this.tables.MethodImplFlagsColumn.SetValue( row, (ushort)(int)implementationAttributes );

            // Return parameter first, then declared ones; WriteParameter skips exactly those
            // AllocParameter skipped, so rows and tokens line up.
            this.WriteParameter( method.ReturnParameter );

            foreach ( ParameterDeclaration parameter in method.Parameters )
            {
                this.WriteParameter( parameter );
            }

            foreach ( GenericParameterDeclaration genericParameter in method.GenericParameters )
            {
                this.WriteGenericParameter( genericParameter, token );
            }

            // MethodImpl rows hold the declaring type, this method as body and the implemented
            // method.
            foreach ( MethodImplementationDeclaration methodImplementation in method.InterfaceImplementations )
            {
                this.WriteMethodImplementation( methodImplementation, token, parentToken );
            }

            if ( method.PInvokeMap != null )
            {
                this.WritePInvokeMap( method.PInvokeMap, token );
            }
        }

        /// <summary>
        /// The import scope ModuleRef is written on first use through GetMappedModuleRef.
        /// </summary>
        private void WritePInvokeMap( PInvokeMap pInvokeMap, MetadataToken parentToken )
        {
            MetadataRow row = this.tables.ImplMapTable.AllocRow();

            this.tables.ImplMapMappingFlagsColumn.SetValue( row, (ushort)(int)pInvokeMap.Attributes );
            this.tables.ImplMapMemberForwardedColumn.SetValue( row, parentToken );
            this.tables.ImplMapImportNameColumn.SetValue( row, pInvokeMap.MethodName );
            this.tables.ImplMapImportScopeColumn.SetValue( row, this.GetMappedModuleRef( pInvokeMap.Module ) );
        }

        /// <summary>
        /// Maps a module reference and writes its row only when the mapping is new.
        /// </summary>
        private MetadataToken GetMappedModuleRef( ModuleRefDeclaration moduleRefDeclaration )
        {
            bool isNew;
            MetadataToken token;
            this.mapping.MapDeclaration(moduleRefDeclaration,out token,out isNew);

            if ( isNew )
            {
                this.WriteModuleRef( moduleRefDeclaration, token );
            }

            return token;
        }

        /// <summary>
        /// The implemented method is mapped through GetMappedMethod, which writes its MemberRef or
        /// MethodSpec row if new.
        /// </summary>
        private void WriteMethodImplementation( MethodImplementationDeclaration methodImplementation, MetadataToken methodToken, MetadataToken typeToken )
        {
            MetadataRow row = this.tables.MethodImplTable.AllocRow();

            this.tables.MethodImplClassColumn.SetValue( row, typeToken );
            this.tables.MethodImplMethodBodyColumn.SetValue( row, methodToken );
            this.tables.MethodImplMethodDefDeclarationColumn.SetValue( row, this.GetMappedMethod( methodImplementation.ImplementedMethod ) );
        }

        /// <summary>
        /// Returns the token of a method, writing its MethodSpec or MemberRef row the first time it
        /// is mapped. MethodDefs are mapped by AllocTypeDef, so a new one is an assertion failure;
        /// other token types return without a row being written.
        /// </summary>
        private MetadataToken GetMappedMethod( IMethod method )
        {
            MetadataToken methodToken;
            bool isNew;

            this.mapping.MapDeclaration(method,out methodToken,out isNew);

            if ( !isNew )
            {
                return methodToken;
            }

            switch ( method.GetTokenType() )
            {
                case TokenType.MethodDef:
                    throw new AssertionFailedException();

                case TokenType.MethodSpec:
                    this.WriteMethodSpec( (MethodSpecDeclaration)method, methodToken );
                    break;

                case TokenType.MemberRef:
                    this.WriteMemberRef( (MethodRefDeclaration)method, methodToken );
                    break;
            }

            return methodToken;
        }

        /// <summary>
        /// Fills a MemberRef row: parent scope, name and a method or field signature blob.
        /// </summary>
        private void WriteMemberRef( MemberRefDeclaration member, MetadataToken token )
        {
            MetadataRow row = this.tables.MemberRefTable.GetRow( token );

            this.tables.MemberRefClassColumn.SetValue( row, this.GetMappedMemberRefResolutionScope( member.ResolutionScope ) );
            this.tables.MemberRefNameColumn.SetValue( row, member.Name );

            this.SetMemberSignatureIndex( member, row, this.tables.MemberRefSignatureColumn );
        }


        /// <summary>
        /// Method references use the method signature cache; any other member is cast to
        /// FieldRefDeclaration and cached by field type, so field references with equal types share
        /// one cache key.
        /// </summary>
        private void SetMemberSignatureIndex( MemberRefDeclaration memberRef, MetadataRow row, MetadataColumnBlob column )
        {
            MethodRefDeclaration methodRef = memberRef as MethodRefDeclaration;
            if ( methodRef != null )
            {
                this.SetMetadataColumnBlob( methodRef, row, column, this.methodSignatureOffsets,
                                            this.writeMethodSignatureDelegate ?? (this.writeMethodSignatureDelegate = this.WriteMethodSignature) );
            }
            else
            {
                this.SetMetadataColumnBlob( ((FieldRefDeclaration)memberRef).FieldType, row, column, this.fieldSignatures,
                                            this.writeFieldSignatureDelegate ?? (this.writeFieldSignatureDelegate = this.WriteFieldSignature) );
            }
        }

        /// <summary>
        /// A field signature is the Field code byte followed by the encoded type;
        /// GetLocalConstantSignatureToken uses the same layout.
        /// </summary>
        private void WriteFieldSignature( BufferWriter writer, ITypeSignature fieldType )
        {
            writer.Reserve( 1 );
            writer.WriteByte( (byte)SignatureTypeCode.Field );
            ((ITypeSignatureInternal)fieldType).Write( writer, this );
        }

        /// <summary>
        /// Maps the parent of a member reference and writes its row for ModuleRef, TypeRef and
        /// TypeSpec parents. TypeDef and MethodDef parents have their rows from the type pass, and
        /// any other kind is an assertion failure.
        /// </summary>
        private MetadataToken GetMappedMemberRefResolutionScope( IMemberRefResolutionScope resolutionScope )
        {
            MetadataToken token;
            bool isNew;
            this.mapping.MapDeclaration(resolutionScope,out token,out isNew);

            switch ( resolutionScope.GetTokenType() )
            {
                case TokenType.ModuleRef:
                    this.WriteModuleRef( (ModuleRefDeclaration)resolutionScope, token );
                    break;

                case TokenType.TypeRef:
                    this.WriteTypeRef( (TypeRefDeclaration)resolutionScope, token );
                    break;

                case TokenType.TypeSpec:
                    this.WriteTypeSpec( (TypeSpecDeclaration)resolutionScope, token );
                    break;

                case TokenType.TypeDef:
                case TokenType.MethodDef:
                    break;

                default:
                    throw new AssertionFailedException();
            }

            return token;
        }

        /// <summary>
        /// The generic method is mapped, and written if new, before the instantiation blob, which
        /// is cached by calling convention and arguments only.
        /// </summary>
        private void WriteMethodSpec( MethodSpecDeclaration method, MetadataToken token )
        {
            MetadataRow row = this.tables.MethodSpecTable.GetRow( token );

            this.tables.MethodSpecMethodColumn.SetValue( row, this.GetMappedMethod( method.GenericMethod ) );
            this.SetMetadataColumnBlob( method, row, this.tables.MethodSpecInstantiationColumn, this.methodSpecInstantiations,
                                        this.writeMethodSpecInstantiationDelegate ?? (this.writeMethodSpecInstantiationDelegate = this.WriteMethodSpecInstantiation) );
        }

        private void WriteMethodSpecInstantiation( BufferWriter writer, MethodSpecDeclaration methodSpec )
        {
            // Five bytes cover the GenericInst byte and a compressed count of up to four bytes;
            // each argument reserves its own space as it writes.
            writer.Reserve( 5 );
            writer.WriteByte( (byte)SignatureTypeCode.GenericInst );
            writer.WriteCompressedUInt32( methodSpec.GenericArguments.Count );

            foreach ( ITypeSignatureInternal typeSignature in methodSpec.GenericArguments )
            {
                typeSignature.Write( writer, this );
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a row is needed when the parameter has a name and
        /// is not the return parameter (ordinal -1), has any attributes, or has custom attributes.
        /// A return value without attributes or custom attributes therefore gets no Param row,
        /// whatever its name.
        /// </summary>
        private static bool ParameterRequiresMetadata( ParameterDeclaration parameter )
        {
            return 
                parameter.Name != null && parameter.Ordinal != -1 ||
                parameter.Attributes != 0 ||
                parameter.CustomAttributes.Count != 0;
        }

        /// <summary>
        /// Maps a parameter that needs a row and widens the running range: the first mapped
        /// parameter sets firstParameterToken and each mapped one moves lastParameterToken. Skipped
        /// parameters leave both untouched, so a method with none keeps a null range.
        /// </summary>
        private void AllocParameter( ParameterDeclaration parameter, ref MetadataToken firstParameterToken, ref MetadataToken lastParameterToken )
        {
            if ( !ParameterRequiresMetadata( parameter ) )
            {
                // Ignore the parameter.
                return;
            }

            bool isNew;
            this.mapping.MapDeclaration(parameter,out lastParameterToken,out isNew);

            if ( firstParameterToken.IsNull )
            {
                firstParameterToken = lastParameterToken;
            }
        }

        private void WriteParameter( ParameterDeclaration parameter )
        {
            if ( !ParameterRequiresMetadata( parameter ) )
            {
                // Ignore the parameter.
                return;
            }

            MetadataToken token = this.mapping.MapDeclaration( parameter );
            MetadataRow row = this.tables.ParamTable.GetRow( token );

            this.tables.ParamFlagsColumn.SetValue( row, (ushort)(int)parameter.Attributes );
            // Return parameters are stored without a name.
            if ( parameter.Ordinal != -1 )
            {
                this.tables.ParamNameColumn.SetValue( row, parameter.Name );
            }
            // Sequence is ordinal plus one: the return parameter at -1 gets 0 and the first
            // declared parameter gets 1.
            int sequence = parameter.Ordinal + 1;
            this.tables.ParamSequenceColumn.SetValue( row, (ushort)sequence );

            // Write default value
            if ( (parameter.Attributes & ParameterAttributes.HasDefault) != 0 )
            {
                this.WriteConstant( parameter.DefaultValue, token, parameter.ParameterType );
            }

            // Write marshal type
            if ( (parameter.Attributes & ParameterAttributes.HasFieldMarshal) != 0 )
            {
                this.WriteMarshalType( parameter.MarshalType, token );
            }
        }

        /// <summary>
        /// Adds a Constant row for a field or parameter. A null value is replaced by the default
        /// serialized value of the constant type derived from the declared type, so a HasDefault
        /// flag without a value still yields a row.
        /// </summary>
        private void WriteConstant( SerializedValue serializedValue, MetadataToken parentToken, ITypeSignature constantType )
        {
            if ( serializedValue == null )
            {
                SerializationType serializationType = SerializationType.GetConstantType( constantType );
                serializedValue = serializationType.GetDefaultSerializedValue();
            }

            MetadataRow row = this.tables.ConstantTable.AllocRow();

            // The element type is stored as a byte widened to the 16-bit column.
            this.tables.ConstantTypeColumn.SetValue( row, (ushort)(byte)serializedValue.Type.CorElementType );
            this.tables.ConstantParentColumn.SetValue( row, parentToken );

            this.SetMetadataColumnBlob( serializedValue, row, this.tables.ConstantValueColumn, this.serializedValues,
                                        this.writeConstantSerializationDelegate ?? (this.writeConstantSerializationDelegate = this.WriteConstantSerialization) );
        }

        /// <summary>
        /// Adds a FieldMarshal row whose blob is written by the marshal type itself.
        /// </summary>
        private void WriteMarshalType( MarshalType marshalType, MetadataToken parentToken )
        {
            MetadataRow row = this.tables.FieldMarshalTable.AllocRow();

            this.tables.FieldMarshalParentColumn.SetValue( row, parentToken );

            this.SetMetadataColumnBlob( marshalType, row, this.tables.FieldMarshalNativeTypeColumn, this.marshalTypes,
                                        this.writeMarshalTypeWriteSignatureDelegate ??
                                        (this.writeMarshalTypeWriteSignatureDelegate = this.WriteMarshalTypeSignature) );
        }

        private void WriteMarshalTypeSignature( BufferWriter writer, MarshalType marshalType )
        {
            marshalType.Write( writer );
        }

        /// <summary>
        /// Adds the Generic flag when the signature declares generic parameters, then writes it
        /// with that calling convention.
        /// </summary>
        internal void WriteMethodSignature( BufferWriter writer, IMethodSignature methodSignature )
        {
            CallingConvention callingConvention = methodSignature.CallingConvention;
            if ( methodSignature.GenericParameterCount > 0 )
            {
                callingConvention |= CallingConvention.Generic;
            }

            this.WriteMethodSignature( writer, methodSignature, callingConvention );
        }

        /// <summary>
        /// Layout: calling convention byte, generic parameter count when nonzero, compressed
        /// parameter count, return type, parameter types. Six bytes cover the two single bytes and
        /// a count of up to four bytes.
        /// </summary>
        internal void WriteMethodSignature( BufferWriter writer, IMethodSignature methodSignature, CallingConvention callingConvention )
        {
            // Write calling convention.
            writer.Reserve( 6 );
            writer.WriteByte( (byte)callingConvention );

            // Write number of generic parameters.
            if ( methodSignature.GenericParameterCount > 0 )
            {
                // The generic parameter count is written as one raw byte.
                writer.WriteByte( (byte)methodSignature.GenericParameterCount );
            }

            MethodSignature methodSignature2 = methodSignature as MethodSignature;
            // Two vararg forms exist: a MethodSignature with the VarArg convention carries extra
            // types written after a sentinel at the end, while a MethodRefDeclaration may give the
            // index where variable parameters start, and the sentinel goes before that parameter.
            bool hasVariableParameters = methodSignature2 != null && (methodSignature2.CallingConvention & CallingConvention.CallingConventionMask) == CallingConvention.VarArg;
            int sentinelPosition = (methodSignature as MethodRefDeclaration)?.VariableParametersStart ?? -1;

            // Write number of parameters (the variable ones included).
            writer.WriteCompressedUInt32( methodSignature.ParameterCount + (hasVariableParameters ? methodSignature2.VariableParameterTypes.Count : 0) );

            // Write return type.
            ((ITypeSignatureInternal)methodSignature.ReturnType).Write( writer, this );

            // Write parameters.
            for ( int i = 0; i < methodSignature.ParameterCount; i++ )
            {
                // With VariableParametersStart 2 and four parameters, the sentinel byte lands
                // between the second and third parameter types; -1 never matches, so no sentinel
                // is written.
                if ( i == sentinelPosition )
                {
                    writer.Reserve( 1 );
                    writer.WriteByte( (byte)SignatureTypeCode.Sentinel );
                }

                ((ITypeSignatureInternal)methodSignature.GetParameterType( i )).Write( writer, this );
            }

            // Write variable parameters  
            if ( hasVariableParameters )
            {
                writer.WriteByte( (byte)SignatureTypeCode.Sentinel );
                foreach ( ITypeSignatureInternal t in methodSignature2.VariableParameterTypes )
                {
                    t.Write( writer, this );
                }
            }
        }

        /// <summary>
        /// Fills the Field row reserved during allocation and adds FieldLayout, FieldMarshal,
        /// Constant and FieldRVA rows as its flags and offset require.
        /// </summary>
        private void WriteFieldDef( FieldDefDeclaration field )
        {
            MetadataToken token = this.mapping.MapDeclaration( field );
            MetadataRow row = this.tables.FieldTable.GetRow( token );

            // 0x0100 is the value of FieldAttributes.HasFieldRVA; metadata-only output clears it,
            // in line with skipping the FieldRVA row below.
            FieldAttributes unwantedAttributesMask = (FieldAttributes)(this.Options.MetadataOnly ? ~0x0100 : ~0);

            this.tables.FieldFlagsColumn.SetValue( row, (ushort)((int)field.Attributes & (int)unwantedAttributesMask) );
            this.tables.FieldNameColumn.SetValue( row, field.Name );
            
            this.SetMetadataColumnBlob( field.FieldType, row, this.tables.FieldSignatureColumn, this.fieldSignatures,
                                        this.writeFieldSignatureDelegate ?? (this.writeFieldSignatureDelegate = this.WriteFieldSignature) );

            // An offset of -1 means no explicit offset, so only fields with one get a FieldLayout
            // row.
            if ( field.Offset != -1 )
            {
                MetadataRow fieldLayoutRow = this.tables.FieldLayoutTable.AllocRow();
                this.tables.FieldLayoutFieldColumn.SetValue( fieldLayoutRow, token );
                this.tables.FieldLayoutOffSetColumn.SetValue( fieldLayoutRow, field.Offset );
            }

            if ( (field.Attributes & FieldAttributes.HasFieldMarshal) != 0 )
            {
                this.WriteMarshalType( field.MarshalType, token );
            }

            if ( (field.Attributes & FieldAttributes.HasDefault) != 0 )
            {
                this.WriteConstant( field.LiteralValue, token, field.FieldType );
            }

            // The initial data is not written here; the field is remembered by token and
            // WriteDataSection copies its bytes after compression.
            if ( !this.Options.MetadataOnly && (field.Attributes & FieldAttributes.HasFieldRVA) != 0 )
            {
                MetadataRow fieldRVARow = this.tables.FieldRVATable.AllocRow();
                this.tables.FieldRVAFieldColumn.SetValue( fieldRVARow, token );
                this.fieldsWithRva.Add( token, field );
            }
        }

        /// <summary>
        /// Primitive constants write themselves; a null class or object constant is four zero
        /// bytes, a string is written as UTF-16 through Encoding.Unicode, and a non-null class or
        /// object constant or an unlisted element type throws.
        /// </summary>
        private void WriteConstantSerialization( BufferWriter writer, SerializedValue literalValue )
        {
            switch ( literalValue.Type.CorElementType )
            {
                case CorElementType.Boolean:
                case CorElementType.Char:
                case CorElementType.SByte:
                case CorElementType.Byte:
                case CorElementType.Int16:
                case CorElementType.UInt16:
                case CorElementType.Int32:
                case CorElementType.UInt32:
                case CorElementType.Int64:
                case CorElementType.UInt64:
                case CorElementType.Single:
                case CorElementType.Double:
                    literalValue.WriteValue( writer, this.mapping );
                    break;

                case CorElementType.Class:
                case CorElementType.Object:
                    if ( literalValue.Value == null )
                    {
                        writer.WriteUInt32( 0 );
                    }
                    else
                    {
                        throw new NotImplementedException();
                    }
                    break;

                case CorElementType.String:
                    writer.WriteString( (string)literalValue.Value, Encoding.Unicode );
                    break;

                default:
                    throw ExceptionHelper.CreateInvalidEnumerationValueException( literalValue.Type.CorElementType,
                                                                                  "literalValue.Type.CorElementType" );
            }
        }

        /// <summary>
        /// Hands the value, its writer callback, the target row and column and the cache to the
        /// metadata writer; by default the reservation and size limit are the signature constants.
        /// </summary>
        private void SetMetadataColumnBlob<T>( T declaration, MetadataRow row, MetadataColumnBlob column, Dictionary<T, uint> cache,
                                               WriteBlobHeapCallback<T> writeAction, int bufferReserveSize = signatureReserveSize, int bufferMaxSize = signatureMaxSize )
        {
            this.PeWriter.MetadataWriter.WriteBlob( declaration, writeAction, row, column, cache, bufferMaxSize, bufferReserveSize );
        }

        /// <summary>
        /// Writes a type reference as used inside signatures: optionally the ClassWithToken or
        /// ValueTypeWithToken byte, then a TypeDefOrRef coded index. The row number (zero-based
        /// index plus one) is shifted left two bits and tagged 0 for TypeDef, 1 for TypeRef or 2
        /// for TypeSpec; a TypeRef at index 4 gives (5 &lt;&lt; 2) | 1 = 21.
        /// </summary>
        internal void WriteTypeDeclarationSignature( IType type, BufferWriter bufferWriter, bool emitCorElementType )
        {
            // Five bytes: one element type byte plus a compressed index of up to four bytes.
            bufferWriter.Reserve( 5 );
            if ( emitCorElementType )
            {
                if ( type.IsValueType() )
                {
                    bufferWriter.WriteByte( (byte)CorElementType.ValueTypeWithToken );
                }
                else
                {
                    bufferWriter.WriteByte( (byte)CorElementType.ClassWithToken );
                }
            }

            int metadataRef = (int)(this.GetMappedType( type ).Index + 1) << 2;
            switch ( type.GetTokenType() )
            {
                case TokenType.TypeDef:
                    break;

                case TokenType.TypeRef:
                    metadataRef |= 1;
                    break;

                case TokenType.TypeSpec:
                    metadataRef |= 2;
                    break;

                default:
                    throw new AssertionFailedException();
            }

            bufferWriter.WriteCompressedUInt32( metadataRef );
        }

        /// <summary>
        /// Maps a type and writes its TypeRef or TypeSpec row on first use. TypeDefs already have
        /// tokens from AllocTypeDef, so a new mapping of any other kind throws.
        /// </summary>
        internal MetadataToken GetMappedType( IType type )
        {
            MetadataToken token;
            bool isNew;
            this.mapping.MapDeclaration(type,out token,out isNew);

            if ( isNew )
            {
                switch ( type.GetTokenType() )
                {
                    case TokenType.TypeRef:
                        this.WriteTypeRef( (TypeRefDeclaration)type, token );
                        break;

                    case TokenType.TypeSpec:
                        this.WriteTypeSpec( (TypeSpecDeclaration)type, token );
                        break;

                    default:
                        throw ExceptionHelper.CreateInvalidEnumerationValueException( type.GetTokenType(), "type.GetTokenType()" );
                }
            }

            return token;
        }

        /// <summary>
        /// The TypeSpec blob is the type's own signature, cached in typeSignatures.
        /// </summary>
        private void WriteTypeSpec( TypeSpecDeclaration typeSpec, MetadataToken token )
        {
            MetadataRow row = this.tables.TypeSpecTable.GetRow( token );

            this.SetMetadataColumnBlob( typeSpec, row, this.tables.TypeSpecSignatureColumn, this.typeSignatures,
                                        this.writeTypeSignatureDelegate ?? (this.writeTypeSignatureDelegate = this.WriteTypeSignature) );
        }

        /// <summary>
        /// Maps the resolution scope first, writing it recursively if new, so an enclosing TypeRef
        /// or an assembly reference has its row before this one is filled.
        /// </summary>
        private void WriteTypeRef( TypeRefDeclaration typeRef, MetadataToken token )
        {
            // Compute the full name components (namespace + name)
            string name;
            string ns;
            TypeNameHelper.SplitNamespace( typeRef.Name, out ns, out name );

            MetadataRow row = this.tables.TypeRefTable.GetRow( token );

            this.tables.TypeRefResolutionScopeColumn.SetValue( row, this.GetMappedTypeRefResolutionScope( typeRef.ResolutionScope ) );
            this.tables.TypeRefNameColumn.SetValue( row, name );
            this.tables.TypeRefNamespaceColumn.SetValue( row, ns );
        }

        /// <summary>
        /// Maps the scope of a type reference and writes its row when new. The Module row is mapped
        /// in WriteModule during Prepare, before any type reference, so a Module scope is never new
        /// here.
        /// </summary>
        private MetadataToken GetMappedTypeRefResolutionScope( ITypeRefResolutionScope scope )
        {
            MetadataToken token;
            bool isNew;
            this.mapping.MapDeclaration(scope, out token,out isNew);

            if ( isNew )
            {
                switch ( scope.GetTokenType() )
                {
                    case TokenType.TypeRef:
                        this.WriteTypeRef( (TypeRefDeclaration)scope, token );
                        break;

                    case TokenType.ModuleRef:
                        this.WriteModuleRef( (ModuleRefDeclaration)scope, token );
                        break;

                    case TokenType.Module:
                        throw new AssertionFailedException();

                    case TokenType.AssemblyRef:
                        this.WriteAssemblyRef( (AssemblyRefDeclaration)scope, token );
                        break;

                    default:
                        throw ExceptionHelper.Core.CreateAssertionFailedException( "UnexpectedTokenType",
                                                                                   scope.GetTokenType(), "scope.GetTokenType()",
                                                                                   "TypeRef, ModuleRef, Module, AssemblyRef." );
                }
            }

            return token;
        }
        
        /// <summary>
        /// Runs at the end of WriteMethodBodies and sets the key column of every AssemblyRef row,
        /// including ones mapped while bodies were written. The full public key is used when known,
        /// otherwise the token.
        /// </summary>
        private void WriteAssemblyRefPublicKeys()
        {
            // Rows are indexed from zero to the mapped AssemblyRef count minus one.
            for ( int i = 0; i < this.mapping.GetTableSize( MetadataTableOrdinal.AssemblyRef ); i++ )
            {
                MetadataToken newAssemblyRefToken = MetadataToken.CreateFromIndex( MetadataTableOrdinal.AssemblyRef, i );
                MetadataRow row = this.tables.AssemblyRefTable.GetRow( newAssemblyRefToken );
                AssemblyRefDeclaration assemblyRef = (AssemblyRefDeclaration)this.mapping.GetDeclarationFromNewToken( newAssemblyRefToken );
                this.tables.AssemblyRefPublicKeyOrTokenColumn.SetValue( row, assemblyRef.GetPublicKey() ?? assemblyRef.GetPublicKeyToken() );
            }
        }

        /// <summary>
        /// Fills every AssemblyRef column except the public key, which WriteAssemblyRefPublicKeys
        /// sets later. Flags get the same PublicKey and WinRT handling as the Assembly row, and a
        /// null version leaves the version columns zero from the zeroed buffer.
        /// </summary>
        private void WriteAssemblyRef( AssemblyRefDeclaration assemblyRef, MetadataToken token )
        {
            AssemblyRefAttributes assemblyRefAttributes = assemblyRef.Attributes & ~AssemblyRefAttributes.PublicKey;

            byte[] publicKey = assemblyRef.GetPublicKey();

            if ( publicKey != null )
            {
                assemblyRefAttributes |= AssemblyRefAttributes.PublicKey;
            }

            if ( this.Options.ApplyWinRtProjections )
            {
                assemblyRefAttributes &= ~AssemblyRefAttributes.DisableJitCompileOptimizer;
            }

            MetadataRow row = this.tables.AssemblyRefTable.GetRow( token );

            if ( assemblyRef.Version != null )
            {
                this.tables.AssemblyRefMajorVersionColumn.SetValue( row, (ushort)assemblyRef.Version.Major );
                this.tables.AssemblyRefMinorVersionColumn.SetValue( row, (ushort)assemblyRef.Version.Minor );
                this.tables.AssemblyRefBuildNumberColumn.SetValue( row, (ushort)assemblyRef.Version.Build );
                this.tables.AssemblyRefRevisionNumberColumn.SetValue( row, (ushort)assemblyRef.Version.Revision );
            }


            this.tables.AssemblyRefFlagsColumn.SetValue( row, (int)assemblyRefAttributes );
            this.tables.AssemblyRefNameColumn.SetValue( row, assemblyRef.OverwrittenName ?? assemblyRef.Name );
            this.tables.AssemblyRefLocaleColumn.SetValue( row, assemblyRef.Culture != "neutral" ? assemblyRef.Culture : null );
            this.tables.AssemblyRefHashValueColumn.SetValue( row, assemblyRef.HashValue );
        }

        private void WriteModuleRef( ModuleRefDeclaration moduleRef, MetadataToken token )
        {
            // Fills the ModuleRef table.
            MetadataRow row = this.tables.ModuleRefTable.GetRow( token );
            this.tables.ModuleRefNameColumn.SetValue( row, moduleRef.Name );
        }

        /// <summary>
        /// Stores the output token of a declaration at a raw address, mapping it and writing a
        /// reference row if needed. When that declaration's table requires sorting, the address is
        /// also passed to AddTokenReference on that table.
        /// </summary>
        public unsafe void SetMappedMetadataToken( MetadataDeclaration declaration, uint* address )
        {
            MetadataToken newToken = this.GetMappedDeclarationToken( declaration );
            *address = newToken.Value;

            MetadataTable table = this.tables.Tables[(int)declaration.GetTokenType().ToOrdinal()];
            if ( table.RequiresSorting )
            {
                table.AddTokenReference( newToken, address );
            }
        }

        /// <summary>
        /// Translates a token of the input module to its output token through the mapping without
        /// writing any row.
        /// </summary>
        public MetadataToken GetMappedDeclarationToken( MetadataToken token )
        {
            return this.mapping.GetNewTokenFromOldToken( token );
        }

        /// <summary>
        /// Meant for use after WriteMethodBodies sets threadShared: throws before that, and throws
        /// rather than create a row for an unmapped declaration.
        /// </summary>
        internal MetadataToken GetMappedDeclarationTokenThreadSafe( MetadataDeclaration declaration )
        {
            if ( !this.threadShared )
            {
                throw new AssertionFailedException( "The ModuleWriter is not frozen." );
            }

            return this.GetMappedDeclarationToken( declaration, true );
        }

        public MetadataToken GetMappedDeclarationToken( MetadataDeclaration declaration )
        {
            return this.GetMappedDeclarationToken( declaration, false );
        }

        /// <summary>
        /// Signatures never get a one-to-one mapping: a MethodSignatureDeclaration goes to the
        /// shared StandAloneSig cache and any other signature throws. Every other declaration is
        /// mapped, and a new reference gets its row written here unless the thread-safe path is
        /// frozen.
        /// </summary>
        private MetadataToken GetMappedDeclarationToken( MetadataDeclaration declaration, bool threadSafe )
        {
            if ( declaration != null && declaration.GetTokenType() == TokenType.Signature )
            {
                // This behavior is a bit special and has been added for the aspect serializer only. We don't want to create a StandAloneSig for every method
                // pointer serialized in aspects, otherwise we will get a lot of StandAloneSig, because almost all types use delegates. Therefore,
                // we merge signatures that are semantically equivalent. We do not do that for MethodSpec and TypeSpec because we expect that
                // most corresponding methods/types are emitted in the user assembly anyway and we want a one-to-one mapping.
                MethodSignatureDeclaration methodSignatureDeclaration = declaration as MethodSignatureDeclaration;
                if ( methodSignatureDeclaration != null )
                {
                    return this.GetStandaloneMethodSignatureToken( methodSignatureDeclaration );
                }

                throw new AssertionFailedException( string.Format( "Cannot map the token for declaration '{0}'.", declaration ) );
            }
            else
            {
                MetadataToken token;
                bool isNew;
                this.mapping.MapDeclaration(declaration,out token,out isNew);

                if ( isNew )
                {
                    // Once frozen, the thread-safe path accepts only declarations that already
                    // have tokens.
                    if ( threadSafe && this.threadShared )
                    {
                        throw new AssertionFailedException( "The ModuleWriter is frozen." );
                    }

                    switch ( declaration.GetTokenType() )
                    {
                        case TokenType.TypeSpec:
                            this.WriteTypeSpec( (TypeSpecDeclaration)declaration, token );
                            break;

                        case TokenType.TypeRef:
                            this.WriteTypeRef( (TypeRefDeclaration)declaration, token );
                            break;

                        case TokenType.MemberRef:
                            this.WriteMemberRef( (MemberRefDeclaration)declaration, token );
                            break;

                        case TokenType.MethodSpec:
                            this.WriteMethodSpec( (MethodSpecDeclaration)declaration, token );
                            break;

                        case TokenType.AssemblyRef:
                            this.WriteAssemblyRef( (AssemblyRefDeclaration)declaration, token );
                            break;

                        case TokenType.ModuleRef:
                            this.WriteModuleRef( (ModuleRefDeclaration)declaration, token );
                            break;

                        default:
                            throw ExceptionHelper.CreateInvalidEnumerationValueException( declaration.GetTokenType(), "declaration.GetTokenType()" );
                    }
                }

                return token;
            }
        }



        /// <summary>
        /// A local signature is the LocalSig byte, a compressed count, then each local type; five
        /// bytes cover the first two parts.
        /// </summary>
        private void WriteLocalVariableSignature( BufferWriter writer, IList<ITypeSignature> localVariableTypes )
        {
            writer.Reserve( 5 );
            writer.WriteByte( (byte)SignatureTypeCode.LocalSig );
            writer.WriteCompressedUInt32( localVariableTypes.Count );

            foreach ( ITypeSignatureInternal localVariableType in localVariableTypes )
            {
                localVariableType.Write( writer, this );
            }
        }

        /// <summary>
        /// Adds a type __NotImplemented__ with a private static Throw method whose body loads a
        /// message, constructs NotImplementedException with it and throws. WriteMethodBody gives
        /// this body's RVA to methods that need a stub. A static constructor found on
        /// &lt;Module&gt; is removed.
        /// </summary>
        private void CreateNotImplementedMethodDef()
        {
            TypeDefDeclaration notImplementedMethodTypeDef = new TypeDefDeclaration { Name = "__NotImplemented__" };
            this.Module.Types.Add( notImplementedMethodTypeDef );

            this.notImplementedMethodDef = new MethodDefDeclaration
                                               {
                                                   Name = "Throw",
                                                   Attributes = MethodAttributes.Private | MethodAttributes.Static,
                                                   CallingConvention = CallingConvention.Default
                                               };

            notImplementedMethodTypeDef.Methods.Add( this.notImplementedMethodDef );

            this.notImplementedMethodDef.MethodBody = new MethodBodyDeclaration();

            this.notImplementedMethodDef.MethodBody.RootInstructionBlock = this.notImplementedMethodDef.MethodBody.CreateInstructionBlock();

            InstructionSequence instructionSequence = this.notImplementedMethodDef.MethodBody.RootInstructionBlock.AddInstructionSequence();

            using ( InstructionWriter instructionWriter = InstructionWriter.GetInstance() )
            {
                instructionWriter.AttachInstructionSequence( instructionSequence );

                instructionWriter.EmitInstructionString( OpCodeNumber.Ldstr, "The method cannot be executed at build time." );
                // Binds to the NotImplementedException constructor that takes one string.
                instructionWriter.EmitInstructionMethod( OpCodeNumber.Newobj, this.Module.FindMethod( typeof(NotImplementedException).GetConstructor( new[] { typeof(string) } ),
                                                                                                       BindingOptions.Default ) );
                instructionWriter.EmitInstruction( OpCodeNumber.Throw );

                instructionWriter.DetachInstructionSequence();
            }

            TypeDefDeclaration typeDef = this.Module.Types.GetByName( "<Module>" );
            if ( typeDef != null )
            {
                // Only the module's own .cctor is removed; types keep their static constructors.
                MethodDefDeclaration method = typeDef.Methods.GetOneByName( ".cctor" );
                if ( method != null )
                {
                    method.Remove();
                }
            }
        }

        /// <summary>
        /// Writes the stub first so its RVA is known, then every other body in token order, then
        /// the assembly reference public keys. It must precede WriteMetadataTables, which drops the
        /// intermediate tables these RVAs go into.
        /// </summary>
        public void WriteMethodBodies( BufferWriter bufferWriter, uint originRva )
        {
            int stubRva = 0;
            int originOffset = bufferWriter.Offset;

            if ( this.notImplementedMethodDef != null )
            {
                // The stub is written with stubRva 0; its RVA is then passed to each method that
                // uses the stub.
                stubRva = this.WriteMethodBody( bufferWriter, this.notImplementedMethodDef, originRva, originOffset, 0 );
            }

            // From here on the thread-safe lookups work, and their mapping path refuses to add
            // rows.
            this.threadShared = true;

            foreach ( MethodDefDeclaration methodDef in this.methodsOrderedByTargetToken )
            {
                if ( methodDef != this.notImplementedMethodDef )
                {
                    this.WriteMethodBody( bufferWriter, methodDef, originRva, originOffset, stubRva );
                }
            }

            this.WriteAssemblyRefPublicKeys();
        }

        /// <summary>
        /// Returns the RVA stored for the method, or 0 without touching the row when it has no body
        /// and needs no stub. The RVA is the offset returned by MethodBodyWriter.Write, made
        /// relative to where this pass started, plus originRva: origin offset 0, originRva 0x2050
        /// and a returned offset of 12 give 0x205C.
        /// </summary>
        private int WriteMethodBody( BufferWriter writer, MethodDefDeclaration methodDef, uint originRva, int originOffset, int stubRva )
        {
            MetadataToken token = this.mapping.MapDeclaration( methodDef );

            // The stub is used only in metadata-only or WinRT output, for non-delegate,
            // non-abstract methods with all code type bits set, or for methods that may have a
            // body but have no instructions.
            bool useStub = (this.Options.MetadataOnly || this.Options.ApplyWinRtProjections)
                           &&
                           (((methodDef.ImplementationAttributes & MethodImplAttributes.CodeTypeMask) == MethodImplAttributes.CodeTypeMask
                             && !methodDef.DeclaringType.IsDelegate() && (methodDef.Attributes & MethodAttributes.Abstract) == 0)
                            ||
                            (methodDef.MayHaveBody && methodDef.MethodBody.RootInstructionBlock == null));
                
            if ( !methodDef.MayHaveBody && !useStub )
            {
                return 0;
            }

            int rva;
            if ( !useStub )
            {
                MethodBodyWriter methodBodyWriter = new MethodBodyWriter( methodDef, this );
                int endOffset = methodBodyWriter.Write( writer );
                rva = endOffset - originOffset + (int)originRva;
            }
            else
            {
                rva = stubRva;
            }

            MetadataRow row = this.tables.MethodTable.GetRow( token );
            this.tables.MethodRVAColumn.SetValue( row, rva );

            return rva;
        }

        /// <summary>
        /// Adds a DeclSecurity row for each permission set whose parent has an output token; sets
        /// whose parent has none get no row.
        /// </summary>
        private void WritePermissionSets()
        {
            IEnumerator<MetadataDeclaration> enumerator = this.Module.GetDeclarationEnumerator( TokenType.Permission );

            while ( enumerator.MoveNext() )
            {
                PermissionSetDeclaration permissionSet = (PermissionSetDeclaration)enumerator.Current;
                MetadataToken parentToken = this.mapping.GetNewTokenFromOldToken( permissionSet.Parent.MetadataToken );

                if ( !parentToken.IsNull )
                {
                    MetadataRow row = this.tables.DeclSecurityTable.AllocRow();

                    this.tables.DeclSecurityParentColumn.SetValue( row, parentToken );
                    this.tables.DeclSecurityActionColumn.SetValue( row, (short)(int)permissionSet.SecurityAction );
                    this.SetMetadataColumnBlob( permissionSet, row, this.tables.DeclSecurityPermissionSetColumn, this.permissionSetSerializations,
                                                this.writePermissionSetSerializationDelegate ??
                                                (this.writePermissionSetSerializationDelegate = this.WritePermissionSetSerialization) );
                }
            }
        }

        /// <summary>
        /// Two formats: XML text after a '&lt;' byte, or the binary form after a '.' byte with a
        /// compressed attribute count and, per attribute, its reflection class name, a two-byte
        /// compressed length and the named properties.
        /// </summary>
        private unsafe void WritePermissionSetSerialization( BufferWriter writer, PermissionSetDeclaration permissionSet )
        {
            if ( permissionSet.Xml != null )
            {
                writer.Reserve( 1 );
                writer.WriteByte( (byte) '<' );

                writer.WriteNullTerminatedStringUtf8( permissionSet.Xml, Encoding.Unicode );
            }
            else
            {
                writer.Reserve( 5 );
                writer.WriteByte( (byte) '.' );
                writer.WriteCompressedUInt32( permissionSet.Attributes.Count );

                foreach ( PermissionDeclaration attribute in permissionSet.Attributes )
                {
                    // We append the permission class name.
                    StringBuilder permissionClassName = new StringBuilder();

                    ((IWriteReflectionName)attribute.Type).WriteReflectionName( permissionClassName, ReflectionNameOptions.SerializedValueOptions );

                    writer.WritePrefixedString( permissionClassName.ToString() );

                    writer.Reserve( 4 );

                    // Two bytes are held for the length of the property block and patched once it
                    // is written; a 40-byte block is stored as compressed 40 in that slot.
                    byte* sizeAddress = writer.GetAddress( 2 );
                    writer.WriteUInt16( 0xFFFF );
                    int afterSizeOffset = writer.Offset;

                    // Number of pairs.
                    writer.WriteByte( (byte)attribute.Properties.Count );

                    foreach ( MemberValuePair field in attribute.Properties )
                    {
                        EnumerationSerializationType enumerationSerializationType = field.Value.Type as EnumerationSerializationType;

                        if ( enumerationSerializationType != null )
                        {
                            // We have to assume that types are not deleted after this step.
                            MetadataDeclaration typeDeclaration = (MetadataDeclaration)this.Module.GetType( enumerationSerializationType.TypeSignature );

                            typeDeclaration.InternalIsWeaklyReferenced = false;

                            // We add it (if not existing) to the mapping because it's odd that this type
                            // is not referenced anywhere while being used in a declarative security attribute.
                            this.GetMappedDeclarationToken( typeDeclaration );
                        }

                        // Named values are serialized with the mapping so any type they mention
                        // resolves to its output token.
                        SerializationUtil.SerializeNamedValue( writer, field, ReflectionNameOptions.SerializedValueOptions, this.mapping );
                    }

                    uint size = (uint)(writer.Offset - afterSizeOffset);

                    ((IntPtr)sizeAddress).SetCompressedUInt32( size, 2 );
                }
            }
        }


        /// <summary>
        /// Adds a CustomAttribute row for each attribute that is not pseudo and whose parent has an
        /// output token; the constructor is mapped, and written on first use, and the value blob is
        /// keyed by its serialized bytes.
        /// </summary>
        private void WriteCustomAttributes()
        {
            IEnumerator<MetadataDeclaration> enumerator = this.Module.GetDeclarationEnumerator( TokenType.CustomAttribute );

            while ( enumerator.MoveNext() )
            {
                CustomAttributeDeclaration customAttribute = (CustomAttributeDeclaration)enumerator.Current;

                CoreTrace.ModuleWriter?.WriteLine( string.Format( "Writing custom attribute \"{0}\" with token {1}.", customAttribute, customAttribute.MetadataToken ) );

                // Pseudo-custom attributes were handled by ProcessPseudoCustomAttributes in
                // Prepare and get no row.
                if ( (bool)customAttribute.IsPseudoCustomAttribute )
                {
                    continue;
                }

                MetadataToken parentToken = this.mapping.GetNewTokenFromOldToken( customAttribute.Parent.MetadataToken );

                // An attribute whose parent was given no output token is skipped.
                if ( parentToken.IsNull )
                {
                    continue;
                }

                MetadataRow row = this.tables.CustomAttributeTable.AllocRow();

                this.tables.CustomAttributeParentColumn.SetValue( row, parentToken );

                CoreTrace.ModuleWriter?.WriteLine( string.Format( "Mapping custom attribute constructor \"{0}\" with token {1}.",
                                                    customAttribute.Constructor, customAttribute.Constructor.MetadataToken ) );

                // The Type column refers to the constructor; GetMappedMethod writes its MemberRef
                // or MethodSpec row on first use.
                this.tables.CustomAttributeTypeColumn.SetValue( row, this.GetMappedMethod( customAttribute.Constructor ) );

                // We first serialize and we use the serialized data as the key for lookup in the hashtable.
                IManagedBuffer buffer = SerializationUtil.SerializeCustomAttribute( customAttribute, this.mapping );
                // Equal serialized bytes give equal keys, so identical attribute values share one
                // cache entry.
                BufferKey serializedCustomAttribute = new BufferKey( buffer );
                this.SetMetadataColumnBlob( serializedCustomAttribute, row, this.tables.CustomAttributeValueColumn, this.customAttributeSerializations,
                                            this.writeBufferDelegate ?? (this.writeBufferDelegate = WriteBuffer) );
            }
        }

        /// <summary>
        /// Copies the whole serialized buffer into the blob writer.
        /// </summary>
        private static void WriteBuffer( SegmentedBufferWriter writer, BufferKey bufferKey )
        {
            writer.Include( bufferKey.Buffer, bufferKey.Buffer.Length );
        }

        /// <summary>
        /// Reverse lookup allowed only after WriteMethodBodies has set threadShared.
        /// </summary>
        internal MetadataDeclaration GetDeclarationFromNewTokenThreadSafe( MetadataToken token )
        {
            if ( !this.threadShared )
            {
                throw new AssertionFailedException( "The ModuleWriter is not frozen." );
            }

            return this.GetDeclarationFromNewToken( token );
        }

        public MetadataDeclaration GetDeclarationFromNewToken( MetadataToken token )
        {
            return this.mapping.GetDeclarationFromNewToken( token );
        } 


        /// <summary>
        /// Returns the StandAloneSig token for a list of local types, allocating and writing the
        /// row once per distinct list; an empty list yields the null token and no row.
        /// </summary>
        public MetadataToken GetLocalVariableSignatureToken( IList<ITypeSignature> localVariableTypes )
        {
            if ( localVariableTypes.Count == 0 )
            {
                return MetadataToken.Null;
            }

            MetadataToken signatureToken;

            if ( !this.localVariableSignatureTokens.TryGetValue( localVariableTypes, out signatureToken ) )
            {
                MetadataRow row = this.tables.StandAloneSigTable.AllocRow();
                signatureToken = this.tables.StandAloneSigTable.GetToken( row );
                uint index = this.PeWriter.MetadataWriter.WriteBlob( localVariableTypes, this.writeLocalVariableSignatureDelegate ?? (this.writeLocalVariableSignatureDelegate = this.WriteLocalVariableSignature),
                                                                     null, signatureMaxSize, signatureReserveSize );
                this.tables.StandAloneSigSignatureColumn.SetValue( row, index );
                this.localVariableSignatureTokens.Add( localVariableTypes, signatureToken );
            }

            return signatureToken;
        }

        /// <summary>
        /// One StandAloneSig row per distinct constant type, whose blob has the field signature
        /// layout.
        /// </summary>
        public MetadataToken GetLocalConstantSignatureToken( ITypeSignature type )
        {
            MetadataToken signatureToken;

            if ( !this.constantSignatureTokens.TryGetValue( type, out signatureToken ) )
            {
                MetadataRow row = this.tables.StandAloneSigTable.AllocRow();
                signatureToken = this.tables.StandAloneSigTable.GetToken( row );
                uint index = this.PeWriter.MetadataWriter.WriteBlob( type, this.writeFieldSignatureDelegate ?? (this.writeFieldSignatureDelegate = this.WriteFieldSignature),
                                                                     null, signatureMaxSize, signatureReserveSize );
                this.tables.StandAloneSigSignatureColumn.SetValue( row, index );
                this.constantSignatureTokens.Add( type, signatureToken );
            }

            return signatureToken;
        }

        /// <summary>
        /// Method signatures equal under the comparer share one StandAloneSig row, and the blob
        /// goes through the same offset cache as MethodDef and MemberRef signatures.
        /// </summary>
        public MetadataToken GetStandaloneMethodSignatureToken( MethodSignatureDeclaration methodSignatureDeclaration )
        {
            MetadataToken signatureToken;

            if ( !this.standaloneMethodSignatureTokens.TryGetValue( methodSignatureDeclaration, out signatureToken ) )
            {
                MetadataRow row = this.tables.StandAloneSigTable.AllocRow();
                signatureToken = this.tables.StandAloneSigTable.GetToken( row );

                this.SetMetadataColumnBlob( methodSignatureDeclaration, row, this.tables.StandAloneSigSignatureColumn, this.methodSignatureOffsets,
                                            this.writeMethodSignatureDelegate ?? (this.writeMethodSignatureDelegate = this.WriteMethodSignature) );

                this.standaloneMethodSignatureTokens.Add( methodSignatureDeclaration, signatureToken );
            }

            return signatureToken;
        }

        /// <summary>
        /// Uses the same counting rule as WriteMetadataTables but computes it once; rows added
        /// later do not change the result, and the first call must come while the intermediate
        /// tables still exist.
        /// </summary>
        public int[] GetTableSizes()
        {
            if ( this.tableSizes == null )
            {
                this.tableSizes = this.mapping.GetTableSizes();

                for ( int i = 0; i < this.tableSizes.Length; i++ )
                {
                    MetadataTable table = this.tables.Tables[i];

                    if ( table != null && this.tableSizes[i] == 0 )
                    {
                        this.tableSizes[i] = table.AllocatedRowsCount;
                    }
                }
            }

            return this.tableSizes;
        }

        /// <summary>
        /// Exposes the intermediate tables to the builder interface; null once they have been
        /// compressed.
        /// </summary>
        MetadataTables IMetadataTablesBuilder.Tables
        {
            get { return this.tables; }
        }

        /// <summary>
        /// Alternative to WriteMetadataTables when the compact tables are built elsewhere: keeps
        /// them for WriteDataSection, unpins and drops the intermediate tables.
        /// </summary>
        void IMetadataTablesBuilder.SetCompressedTables( MetadataTables compressedTables )
        {
            this.compressedTables = compressedTables;
            this.intermediateBufferHandle.Free();
            this.intermediateBuffer = IntPtr.Zero;
            this.tables = null;
        }

        /// <summary>
        /// No separate PDB metadata stream is produced here, and WritePdbMetadataStream throws if
        /// called.
        /// </summary>
        bool IMetadataTablesBuilder.HasPdbStream
        {
            get { return false; }
        }

        void IMetadataTablesBuilder.WritePdbMetadataStream( SegmentedBufferWriter mainWriter )
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Two instantiations are equal when calling convention and generic arguments match under
        /// TypeComparer; the generic method itself is not compared, and the instantiation blob
        /// holds only the arguments.
        /// </summary>
        private class MethodSpecSignatureComparer : IEqualityComparer<MethodSpecDeclaration>
        {
            private readonly TypeComparer typeComparer = TypeComparer.GetInstance();

            public bool Equals( MethodSpecDeclaration x, MethodSpecDeclaration y )
            {
                return x.CallingConvention == y.CallingConvention && this.typeComparer.Equals( x.GenericArguments, y.GenericArguments );
            }

            public int GetHashCode( MethodSpecDeclaration obj )
            {
                return HashCodeHelper.CombineHashCodes( (int)obj.CallingConvention, this.typeComparer.GetHashCode( obj.GenericArguments ) );
            }

            public static readonly MethodSpecSignatureComparer Instance = new MethodSpecSignatureComparer();
        }

        /// <summary>
        /// Adds the calling convention to the default MethodSignatureComparer, so property
        /// signatures differing only in convention get separate cache entries.
        /// </summary>
        private class PropertySignatureComparer : IEqualityComparer<PropertyDeclaration>
        {
            private readonly MethodSignatureComparer comparer = MethodSignatureComparer.GetInstance();

            public bool Equals( PropertyDeclaration x, PropertyDeclaration y )
            {
                return x.CallingConvention == y.CallingConvention && this.comparer.Equals( x, y );
            }

            public int GetHashCode( PropertyDeclaration obj )
            {
                return HashCodeHelper.CombineHashCodes( (int)obj.CallingConvention, this.comparer.GetHashCode( obj ) );
            }

            public static readonly PropertySignatureComparer Instance = new PropertySignatureComparer();
        }
    }
}
