/*
 * Reads a Portable PDB's metadata tables into object models for documents, methods with sequence
 * points, local scopes, variables, constants, import scopes and types, and attaches module-wide
 * entries to the module itself. GetFileReader derives the embedded and deterministic flags from
 * the debug directories. The private constructor then does all reading eagerly, in a fixed order,
 * because each stage looks up the arrays filled by the stages before it. The row-indexed all*
 * arrays are the shared state that turns a token's Index into the object read for that row.
 * Malformed input is mostly reported through the module as a recoverable error and skipped rather
 * than thrown.
 */
using PostSharp.Common.Buffers;
using PostSharp.Extensibility.BuildTimeLogging;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.TypeSignatures;
using PostSharp.Sdk.Collections;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text;
using PostSharp.CodeModel;
using PostSharp.Sdk.Binary.Metadata;

namespace PostSharp.Platform.PortablePdb
{
    /// <summary>
    /// Reads a Portable PDB file.
    /// </summary>
    internal sealed class PortablePdbReader : IDebugReader
    {
        /// <summary>
        /// Source of the PDB blob heap and user entry point; DeserializeBlobUtf8String and
        /// DeserializeDocumentName read string parts from its blob heap by offset.
        /// </summary>
        private readonly MetadataReader metadataReader;
        public ModuleDeclaration Module { get; }
        public IDebugRecoverableErrorObserver ErrorObserver { get; }
        /// <summary>
        /// PDB tables and columns that every Read method walks; rows are fetched by index i running
        /// from 0 up to RowCount.
        /// </summary>
        private readonly MetadataTables tables;
        /// <summary>
        /// Scratch buffer reused by DeserializeDocumentName, which resets its length after each
        /// name, so only one name can be built at a time.
        /// </summary>
        private readonly StringBuilder stringBuilder = new StringBuilder();
        /// <summary>
        /// Decoded blob-heap strings keyed by heap offset, so a namespace or alias repeated across
        /// import scopes is decoded once and the same string instance is returned each time.
        /// </summary>
        private readonly Dictionary<int, string> blobStrings = new Dictionary<int, string>();
        /// <summary>
        /// Each all* array is indexed by the row index of its table and filled during construction,
        /// so a token's Index finds the object read for that row.
        /// </summary>
        private readonly PortablePdbDocument[] allDocuments;
        private readonly PortablePdbMethod[] allMethods;
        private readonly PortablePdbImportScope[] allImportScopes;
        private readonly PortablePdbLocalVariable[] allVariables;
        private readonly PortablePdbLocalConstant[] allConstants;
        /// <summary>
        /// Sized from the module's TypeDef table rather than a PDB table; entries stay null except
        /// for types that receive TypeDefinitionDocuments information.
        /// </summary>
        private readonly PortablePdbType[] allTypes;

        /// <summary>
        /// IsEmbedded is true when any directory entry has the embedded Portable PDB type, and
        /// IsDeterministic when any has the deterministic type; both are false for an empty array.
        /// </summary>
        public static PortablePdbReader GetFileReader( MetadataReader metadataReader, ModuleDeclaration module, DebugDirectory[] debugDirectories )
        {
            var isEmbedded = debugDirectories.Any( d => d.Type == DebugDirectoryType.EmbeddedPortablePdb );
            var isDeterministic = debugDirectories.Any( d => d.Type == DebugDirectoryType.Deterministic );

            return new PortablePdbReader( metadataReader, module, MetadataTables.GetInstance( metadataReader ), isEmbedded, isDeterministic );
        }

        public bool IsEmbedded { get; }

        public bool IsDeterministic { get; }

        private PortablePdbReader( MetadataReader metadataReader, ModuleDeclaration module, MetadataTables tables, bool isEmbedded, bool isDeterministic )
        {
            this.metadataReader = metadataReader;
            this.Module = module;
            // The module doubles as the error observer, so every recoverable error reported while
            // reading goes to it.
            this.ErrorObserver = module;
            this.tables = tables;
            this.IsEmbedded = isEmbedded;
            this.IsDeterministic = isDeterministic;

            // Every array is sized to its table's row count before any read, so the Read methods
            // fill slots by row index and later stages can index them directly.
            this.allDocuments = new PortablePdbDocument[this.tables.DocumentTable.RowCount];
            this.allMethods = new PortablePdbMethod[this.tables.MethodDebugInformationTable.RowCount];
            this.allImportScopes = new PortablePdbImportScope[this.tables.ImportScopeTable.RowCount];
            this.allVariables = new PortablePdbLocalVariable[this.tables.LocalVariableTable.RowCount];
            this.allConstants = new PortablePdbLocalConstant[this.tables.LocalConstantTable.RowCount];
            this.allTypes = new PortablePdbType[this.Module.ModuleReader.MetadataTables.TypeDefTable.RowCount];

            // The order matters: methods look up documents, local scopes look up import scopes and
            // set each method's root scope, and state-machine rows and custom debug information
            // write into methods, variables, constants and documents that must already exist.
            this.ReadDocuments();
            this.ReadImportScopes();
            this.ReadMethods();
            this.ReadLocalScopes();
            this.ReadStateMachineMethods();
            this.ReadCustomDebugInformationTable();

            // A non-null user entry point is resolved to its method definition and recorded on the
            // module as a PortablePdbModuleEntryPoint.
            if ( !metadataReader.UserEntryPoint.IsNull )
            {
                this.Module.InsertCustomDebuggingInformation( new PortablePdbModuleEntryPoint( (MethodDefDeclaration) this.Module.Tables.GetDeclaration( this.metadataReader.UserEntryPoint ) ) );
            }
        }

        internal IReadOnlyList<PortablePdbImportScope> ImportScopes => this.allImportScopes;

        internal IReadOnlyList<PortablePdbMethod> Methods => this.allMethods;


        /// <summary>
        /// Builds one PortablePdbImportScope per ImportScope row. A parent is read from
        /// allImportScopes while that array is still being filled front to back, so the code relies
        /// on a parent row coming before its children; a parent at the same or a later row would be
        /// found as null.
        /// </summary>
        private void ReadImportScopes()
        {
            using ( CoreTrace.DebugReader?.Activity( "Reading import scopes." ) )
            {
                for ( var i = 0; i < this.allImportScopes.Length; i++ )
                {
                    var metadataToken = MetadataToken.CreateFromIndex( MetadataTableOrdinal.ImportScope, i );

                    var row = this.tables.ImportScopeTable.GetRow( i );
                    var parentToken = this.tables.ImportScopeParentColumn.GetValue( row );

                    PortablePdbImportScope parent;
                    if ( parentToken.IsNull )
                    {
                        parent = null;
                    }
                    else
                    {
                        parent = this.allImportScopes[parentToken.Index];
                    }

                    CoreTrace.DebugReader?.WriteLine( string.Format( "ImportScope[{0}]: Parent = {1}", i, parent != null ? parent.ToString() : "null" ) );

                    // The Imports blob is a run of entries, each a compressed kind followed by
                    // kind-specific fields; a null blob leaves imports null rather than an empty
                    // list.
                    this.tables.ImportScopeImportsColumn.GetValueBufferReader( row, out var blob );
                
                    List<PortablePdbImport> imports = null;

                    if ( !blob.IsNull )
                    {
                        imports = new List<PortablePdbImport>();

                        while ( !blob.IsAtEnd )
                        {
                            var importKind = (PortablePdbImportScopeKind) (int) blob.ReadCompressedUInt32();
                            string alias = null, importNamespace = null;
                            AssemblyRefDeclaration importAssembly = null;
                            IType type = null;

                            // Each case reads exactly the fields its kind carries, in blob order;
                            // for example DefineNamespaceAssemblyAlias reads an alias string, then
                            // an AssemblyRef index, then a namespace string.
                            switch ( importKind )
                            {
                                case PortablePdbImportScopeKind.ImportNamespaceMembers:
                                    importNamespace = DeserializeBlobUtf8String( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.ImportNamespaceAssemblyMembers:
                                    importAssembly = this.DeserializeAssemblyRef( ref blob );
                                    importNamespace = DeserializeBlobUtf8String( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.ImportTypeMembers:
                                    type = this.DeserializeType( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.ImportXmlNamespaceMembers:
                                    alias = DeserializeBlobUtf8String( ref blob );
                                    importNamespace = DeserializeBlobUtf8String( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.ImportAssemblyAlias:
                                    alias = DeserializeBlobUtf8String( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.DefineAssemblyAlias:
                                    alias = DeserializeBlobUtf8String( ref blob );
                                    importAssembly = this.DeserializeAssemblyRef( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.DefineNamespaceAlias:
                                    alias = DeserializeBlobUtf8String( ref blob );
                                    importNamespace = DeserializeBlobUtf8String( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.DefineNamespaceAssemblyAlias:
                                    alias = DeserializeBlobUtf8String( ref blob );
                                    importAssembly = this.DeserializeAssemblyRef( ref blob );
                                    importNamespace = DeserializeBlobUtf8String( ref blob );
                                    break;

                                case PortablePdbImportScopeKind.DefineTypeAlias:
                                    alias = DeserializeBlobUtf8String( ref blob );
                                    type = this.DeserializeType( ref blob );
                                    break;

                                default:
                                    // An unknown kind is reported and skipped with continue
                                    // without reading any payload, so the next iteration reads
                                    // whatever bytes follow as the next kind.
                                    this.ErrorObserver.OnRecoverableError( string.Format( "Unexpected import scope kind: {0}.", importKind ) );
                                    continue;
                            }

                            var import = new PortablePdbImport( importKind, alias, importNamespace, importAssembly, type );
                            imports.Add( import );

                            CoreTrace.DebugReader?.WriteLine( $"ImportScope[{i}]: Import( {import} )" );
                        }
                    }

                    // Stored at row i so that child scopes and local scopes can resolve it later
                    // by token index.
                    this.allImportScopes[i] = new PortablePdbImportScope( metadataToken, parent, imports );
                }
            }
        }

        /// <summary>
        /// Reads a compressed blob-heap offset and returns the UTF-8 text of that blob; offset zero
        /// yields null, and each decoded string is cached by its offset in blobStrings.
        /// </summary>
        private unsafe string DeserializeBlobUtf8String( ref BufferReader reader )
        {
            var segment = (int) reader.ReadCompressedUInt32();

            if ( segment == 0 )
                return null;

            if ( this.blobStrings.TryGetValue( segment, out var blobString ) )
                return blobString;

            var buffer = this.metadataReader.GetBlobHeapSegment( segment );

            // The bytes are decoded straight from the heap segment's address and length.
            var s = Encoding.UTF8.GetString( (byte*) buffer.Address, buffer.Length );
            this.blobStrings.Add( segment, s );

            return s;
        }


        /// <summary>
        /// Reads a compressed AssemblyRef row index from the blob and resolves it through the
        /// module's tables, casting the result to AssemblyRefDeclaration.
        /// </summary>
        private AssemblyRefDeclaration DeserializeAssemblyRef( ref BufferReader reader )
        {
            var assemblyRefTokenIndex = (int) reader.ReadCompressedUInt32();

            return (AssemblyRefDeclaration) this.Module.Tables.GetDeclaration( MetadataToken.CreateFromIndex( MetadataTableOrdinal.AssemblyRef, assemblyRefTokenIndex ) );
        }

        /// <summary>
        /// Delegates to the module reader's encoded type decoding; because the reader is passed by
        /// ref, the caller's position advances past the type.
        /// </summary>
        private IType DeserializeType( ref BufferReader reader )
        {
            return (IType) this.Module.ModuleReader.ReadTypeDefOrRefEncoded( ref reader );
        }


        /// <summary>
        /// Rebuilds each method's tree of local scopes from LocalScope rows, which arrive grouped
        /// by method. For example, scopes [0,20), [2,10), [4,6) and [12,18) of one method give a
        /// root [0,20) with children [2,10) and [12,18), and [4,6) nested under [2,10).
        /// </summary>
        private void ReadLocalScopes()
        {
            using ( CoreTrace.DebugReader?.Activity( "Reading local scopes." ) )
            {
                // Holds the chain of open scopes for the current method, innermost on top.
                var stack = new Stack<PortablePdbLocalScope>();
                var lastMethodToken = MetadataToken.Null;

                for ( var i = 0; i < this.tables.LocalScopeTable.RowCount; i++ )
                {
                    var row = this.tables.LocalScopeTable.GetRow( i );
                    var methodToken = this.tables.LocalScopeMethodColumn.GetValue( row );
                    var startOffset = this.tables.LocalScopeStartOffsetColumn.GetValue( row );
                    // The row stores a start and a length; start 4 with length 6 gives endOffset
                    // 10.
                    var endOffset = startOffset + this.tables.LocalScopeLengthColumn.GetValue( row );
                    var importScope = this.tables.LocalScopeImportScopeColumn.GetValue( row );

                    CoreTrace.DebugReader?.WriteLine( $"LocalScope[{i}]: Method={methodToken}, StartOffset={startOffset}, EndOffset={endOffset}, ImportScope={importScope}" );

                    // Variables and constants are read here, per scope, which also fills
                    // allVariables and allConstants for the custom debug information stage that
                    // runs later.
                    var variables = this.ReadLocalVariables( row );
                    var constants = this.ReadLocalConstants( row );

                    var scope = new PortablePdbLocalScope( startOffset, endOffset, variables, constants );

                    // A scope with an import scope gets a PortablePdbImportScopeInfo pointing at
                    // the object ReadImportScopes stored for that row.
                    if ( !importScope.IsNull )
                    {
                        var importScopeObject = this.allImportScopes[importScope.Index];
                        scope.InsertCustomDebuggingInformation( new PortablePdbImportScopeInfo( importScopeObject ) );
                    }

                    // A change of method token starts a new tree: the first scope of each method
                    // becomes its RootScope and the stack restarts from it.
                    if ( methodToken != lastMethodToken )
                    {
                        lastMethodToken = methodToken;
                        // Relies on ReadMethods having filled allMethods; the method token's Index
                        // selects the slot.
                        this.allMethods[methodToken.Index].RootScope = scope;
                        stack.Clear();
                        stack.Push( scope );
                    }
                    else
                    {
                        // Pops scopes until the top one contains the new scope; in the example,
                        // [12,18) pops [4,6) and [2,10), then is added under [0,20).
                        while ( !stack.Peek().IsChild( scope ) )
                        {
                            stack.Pop();
                        }
                    
                        stack.Peek().AddChild( scope );
                        stack.Push( scope );
                    }
                }
            }
        }

        /// <summary>
        /// Reads a contiguous list of local variables and returns them.
        /// </summary>
        private PortablePdbLocalVariable[] ReadLocalVariables( MetadataRow localScopeRow )
        {
            // The variable list is an inclusive token range, first through last.
            this.tables.LocalScopeVariableListColumn.GetValueRange( localScopeRow, out var firstVariableToken, out var lastVariableToken );

            // A null, reversed or out-of-table range yields null rather than an empty array.
            if ( firstVariableToken.IsNull )
                return null;

            if ( lastVariableToken.Index < firstVariableToken.Index )
                return null;

            if ( lastVariableToken.Index >= this.tables.LocalVariableTable.RowCount )
                return null;
            
            // Inclusive count: first index 3 and last index 5 give 1 + 5 - 3 = 3 variables.
            var variables = new PortablePdbLocalVariable[1 + lastVariableToken.Index - firstVariableToken.Index ];

            var i = 0;
            var currentVariableToken = firstVariableToken;

            while ( currentVariableToken.IsSmallerOrEqualThan( lastVariableToken ) )
            {
                var row = this.tables.LocalVariableTable.GetRow( currentVariableToken );
                var name = this.tables.LocalVariableNameColumn.GetValue( row );
                // The attributes column value is narrowed to short before the enum cast.
                var attributes = (PortablePdbLocalVariableAttributes)(short) this.tables.LocalVariableAttributesColumn.GetValue( row );
                var slot = this.tables.LocalVariableIndexColumn.GetValue( row );

                // Each variable is also stored at its row in allVariables, where tuple-name and
                // dynamic-local information later finds it by token.
                variables[i] = this.allVariables[currentVariableToken.Index] = new PortablePdbLocalVariable( slot, name, attributes );
                
                CoreTrace.DebugReader?.WriteLine( string.Format( "  {0}", variables[i] ) );

                i++;
                currentVariableToken.Increment();
            }

            return variables;
        }

        /// <summary>
        /// Reads a contiguous list of local constants and returns them.
        /// </summary>
        private PortablePdbLocalConstant[] ReadLocalConstants( MetadataRow localScopeRow )
        {
            this.tables.LocalScopeConstantListColumn.GetValueRange( localScopeRow, out var firstConstantToken, out var lastConstantToken );

            // A null first token, or a range ending past the table, yields null without an error
            // report.
            if ( firstConstantToken.IsNull || lastConstantToken.Index >= this.tables.LocalConstantTable.RowCount )
                return null;

            // A null last token with a non-null first token is reported, and the scope gets no
            // constants.
            if ( lastConstantToken.IsNull)
            {
                this.ErrorObserver.OnRecoverableError( "Unexpected lastConstantToken.IsNull == true." );
                return null;
            }

            if ( lastConstantToken.Index >= this.tables.LocalConstantTable.RowCount )
            {
                this.ErrorObserver.OnRecoverableError( "Unexpected lastConstantToken.Index >= RowCount." );
                return null;
            }

            // Inclusive count, as for variables: indexes 0 through 1 give two constants.
            var constants = new PortablePdbLocalConstant[1 + lastConstantToken.Index - firstConstantToken.Index ];

            var i = 0;
            var currentConstantToken = firstConstantToken;

            while ( currentConstantToken.IsSmallerOrEqualThan( lastConstantToken ) )
            {
                var row = this.tables.LocalConstantTable.GetRow( currentConstantToken );
                var name = this.tables.LocalConstantNameColumn.GetValue( row );
                
                this.tables.LocalConstantSignatureColumn.GetValueBufferReader( row, out var signature );

                ITypeSignature type;
                bool isEnumType;
                CorElementType constantType;

                // The type signature is read first; it sets isEnumType and constantType, which
                // choose how the value bytes after it are decoded.
                type = this.DeserializeConstantTypeSignature( ref signature, out isEnumType, out constantType );

                // An unsupported signature is reported and its array slot left null; i and the
                // token still advance so later constants keep positions matching their rows.
                if ( type == null)
                {
                    this.ErrorObserver.OnRecoverableError( $"Unexpected ConstantValue Type: {constantType}" );
                    i++;
                    currentConstantToken.Increment();
                    continue;
                }

                var typeObject = this.Module.GetType( type );

                object value;

                // A signature with no bytes after the type gives a null value.
                if ( signature.IsAtEnd )
                {
                    value = null;
                }
                else
                {
                    // A TValue signature is decoded by the type's name as decimal or DateTime;
                    // every other element type is read as a primitive.
                    if ( constantType == CorElementType.TValue )
                    {
                        value = this.DeserializeGeneralConstantValue( ref signature, typeObject );
                    }
                    else
                    {
                        value = this.DeserializePrimitiveConstantValue( ref signature, constantType );

                        // For element types that set isEnumType, bytes left after the value name
                        // an enum type, which replaces the primitive type as the constant's type;
                        // an Int32 value followed by a type reference gives a constant typed as
                        // that enum.
                        if ( isEnumType && !signature.IsAtEnd )
                        {
                            typeObject = this.Module.GetType( this.Module.ModuleReader.ReadTypeDefOrRefEncoded( ref signature, true ) );
                        }
                    }
                }

                // Also stored in allConstants so tuple-name and dynamic-local information can
                // attach to it by token.
                constants[i] = this.allConstants[currentConstantToken.Index] = new PortablePdbLocalConstant( name, typeObject, value );
                CoreTrace.DebugReader?.WriteLine( $"  {constants[i]}" );

                i++;
                currentConstantToken.Increment();
            }

            return constants;
        }
        
        /// <summary>
        /// Reads one value of the given primitive element type at the reader's position; an
        /// unsupported type is reported and gives null.
        /// </summary>
        private object DeserializePrimitiveConstantValue( ref BufferReader reader, CorElementType elementType )
        {
            switch ( elementType )
            {
                case CorElementType.Boolean:
                    // Any nonzero byte reads as true.
                    return (object) (bool) (reader.ReadByte() != (byte) 0);
                case CorElementType.Char:
                    return (object) (char) reader.ReadChar();
                case CorElementType.Byte:
                    return (object) (byte) reader.ReadByte();
                case CorElementType.SByte:
                    return (object) (sbyte) reader.ReadSByte();
                case CorElementType.Int16:
                    return (object) (short) reader.ReadInt16();
                case CorElementType.Int32:
                    return (object) (int) reader.ReadInt32();
                case CorElementType.Int64:
                    return (object) (long) reader.ReadInt64();
                case CorElementType.UInt16:
                    return (object) (ushort) reader.ReadUInt16();
                case CorElementType.UInt32:
                    return (object) (uint) reader.ReadUInt32();
                case CorElementType.UInt64:
                    return (object) (ulong) reader.ReadUInt64();
                case CorElementType.Single:
                    return (object) (float) reader.ReadSingle();
                case CorElementType.Double:
                    return (object) (double) reader.ReadDouble();
                case CorElementType.String:
                    var firstByte = reader.ReadByte();
                    // A first byte of 0xFF marks a null string.
                    if ( firstByte == 0xFF )
                    {
                        return null;
                    }

                    // The first byte was not the null marker, so the offset is stepped back to
                    // include it in the text.
                    reader.Offset--;
                    // The rest of the blob is UTF-16 text: six remaining bytes give three
                    // characters, and an odd byte count drops the last byte through integer
                    // division.
                    return (object) (string) reader.ReadStringUtf16( (int) ( reader.Size - reader.Offset ) / sizeof( char ) );
                default:
                    this.ErrorObserver.OnRecoverableError( $"Unexpected ConstantValue Type: {elementType}" );

                    return null;
            }
        }

        private object DeserializeGeneralConstantValue( ref BufferReader reader, IType constantType )
        {
            // Matches the type's Name exactly against System.Decimal or System.DateTime; any other
            // value type is reported and gives null.
            switch ( constantType.Name )
            {
                case "System.Decimal":
                    return DeserializeDecimalConstantValue( ref reader );

                case "System.DateTime":
                    return DeserializeDateTimeValue( ref reader );

                default:
                    this.ErrorObserver.OnRecoverableError( $"Unexpected ConstantValue Type: {constantType}" );
                    return null;
            }
        }

        private static decimal DeserializeDecimalConstantValue( ref BufferReader reader )
        {
            // This is the same deserialization code used by CLR (ECMA-335 persists System.Decimal constant values this way).
            var scaleAndSign = reader.ReadByte();
            // The three Int32 values go to the constructor's lo, mid and hi parameters in the
            // order they were read; a first byte of 0x82 gives a negative value with scale 2.
            var hi = reader.ReadInt32();
            var low = reader.ReadInt32();
            var mid = reader.ReadInt32();
            return new decimal( hi, low, mid, ( scaleAndSign & 0x80 ) != 0, ( (byte) ( scaleAndSign & 0x7F ) ) );
        }

        private static DateTime DeserializeDateTimeValue( ref BufferReader reader )
        {
            // The Int64 is used as the DateTime tick count.
            return new DateTime( reader.ReadInt64() );
        }


        /// <summary>
        /// Reads one element-type byte and returns the type signature it denotes, reporting the
        /// byte through elementType and, through isEnumType, whether an enum type may follow the
        /// value. On an unsupported byte it reports an error, sets elementType to Void and returns
        /// null.
        /// </summary>
        private ITypeSignature DeserializeConstantTypeSignature( ref BufferReader signatureReader, out bool isEnumType, out CorElementType elementType )
        {
            // Inspired by How Roslyn writes Constant signatures.

            elementType = (CorElementType) signatureReader.ReadByte();

            switch ( elementType )
            {
                case CorElementType.CustomModifierRequired:
                case CorElementType.CustomModifierOptional:
                    // A modifier byte is followed by the modifier's type and then, recursively,
                    // the modified type, so the outermost modifier wraps the rest.
                    var customModifier = new CustomModifier( elementType == CorElementType.CustomModifierRequired, this.Module.ModuleReader.ReadTypeDefOrRefEncoded( ref signatureReader ) );
                    // The recursive call overwrites elementType and isEnumType with those of the
                    // modified type, so the caller sees the underlying element type rather than
                    // the modifier byte.
                    var elementTypeSignature = this.DeserializeConstantTypeSignature( ref signatureReader, out isEnumType, out elementType );

                    if ( elementTypeSignature == null )
                    {
                        this.ErrorObserver.OnRecoverableError( $"Unexpected constant value CorElementType: {elementType}" );
                        isEnumType = false;
                        elementType = CorElementType.Void;
                        return null;
                    }
                    else
                    {
                        return CustomModifierTypeSignature.Create( customModifier, elementTypeSignature );
                    }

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
                    // These element types set isEnumType, so ReadLocalConstants looks for a
                    // trailing enum type after the value.
                    isEnumType = true;
                    return this.Module.Cache.GetIntrinsic( IntrinsicTypeSignature.MapCorElementTypeToIntrinsicType( elementType ) );

                case CorElementType.Single:
                case CorElementType.Double:
                case CorElementType.String:
                case CorElementType.Object:
                    // These map to intrinsic types with no enum type expected after the value.
                    isEnumType = false;
                    return this.Module.Cache.GetIntrinsic( IntrinsicTypeSignature.MapCorElementTypeToIntrinsicType( elementType ) );

                case CorElementType.TValue:
                    isEnumType = false;
                    // The value type follows the TValue byte; its Name later selects the decimal
                    // or DateTime decoder.
                    var typeDefOrRef = this.Module.ModuleReader.ReadTypeDefOrRefEncoded( ref signatureReader, true );
                    return typeDefOrRef;

                case CorElementType.Class:
                    isEnumType = false;
                    return this.Module.ModuleReader.ReadTypeDefOrRefEncoded( ref signatureReader, false );

                default:
                    this.ErrorObserver.OnRecoverableError( $"Unexpected constant value CorElementType: {elementType}" );
                    isEnumType = false;
                    elementType = CorElementType.Void;
                    return null;
            }
        }


        /// <summary>
        /// Builds one PortablePdbDocument per Document row with its name, language, hash algorithm,
        /// hash bytes and name separator; it runs first because sequence points and custom debug
        /// information index into allDocuments.
        /// </summary>
        private void ReadDocuments()
        {
            using ( CoreTrace.DebugReader?.Activity( "Reading documents." ) )
            {
                for ( var i = 0; i < this.tables.DocumentTable.RowCount; i++ )
                {
                    var row = this.tables.DocumentTable.GetRow( i );

                    this.tables.DocumentNameColumn.GetValueBufferReader( row, out var name );

                    var fileName = this.DeserializeDocumentName( name, out var separator );

                    this.allDocuments[i] = new PortablePdbDocument(
                        MetadataToken.CreateFromIndex( MetadataTableOrdinal.Document, i ),
                        fileName,
                        this.tables.DocumentLanguageColumn.GetValue( row ),
                        this.tables.DocumentHashAlgorithmColumn.GetValue( row ),
                        this.tables.DocumentHashColumn.GetValueByteArray( row ),
                        separator );

                    CoreTrace.DebugReader?.WriteLine( $"Document[{i}] = {this.allDocuments[i]}" );
                }
            }
        }


        /// <summary>
        /// Links each kickoff method and its MoveNext method in both directions through their
        /// allMethods slots, resolving the opposite method through the module's tables each time.
        /// </summary>
        private void ReadStateMachineMethods()
        {
            using ( CoreTrace.DebugReader?.Activity( "Reading state machine methods." ) )
            {
                for ( var i = 0; i < this.tables.StateMachineMethodTable.RowCount; i++ )
                {
                    var row = this.tables.StateMachineMethodTable.GetRow( i );
                    var kickoffMethodToken = this.tables.StateMachineMethodKickoffMethodColumn.GetValue( row );
                    var moveNextMethodToken = this.tables.StateMachineMethodMoveNextMethodColumn.GetValue( row );

                    CoreTrace.DebugReader?.WriteLine( $"StateMachineMethod[{i}]: Kickoff={kickoffMethodToken}, MoveNext={moveNextMethodToken}" );

                    var moveNextMethodObject = (MethodDefDeclaration) this.Module.Tables.GetMethod( moveNextMethodToken );

                    // Slots are chosen by each token's row index, so both methods must have
                    // MethodDebugInformation rows, which ReadMethods creates for every row.
                    this.allMethods[kickoffMethodToken.Index].StateMachineMoveNextMethod = moveNextMethodObject;
                
                    this.allMethods[moveNextMethodToken.Index].StateMachineKickoffMethod = (MethodDefDeclaration) this.Module.Tables.GetMethod( kickoffMethodToken );

                }
            }
        }

        /// <summary>
        /// Dispatches each CustomDebugInformation row on its kind to a decoder that gets a reader
        /// over the value blob and, for most kinds, the parent token. It runs last because the
        /// decoders write into methods, variables, constants, documents and types read earlier.
        /// </summary>
        private void ReadCustomDebugInformationTable()
        {
            using ( CoreTrace.DebugReader?.Activity( "Reading custom debug information table." ) )
            {
                for ( var i = 0; i < this.tables.CustomDebugInformationTable.RowCount; i++ )
                {
                    var row = this.tables.CustomDebugInformationTable.GetRow( i );
                    var kind = this.tables.CustomDebugInformationKindColumn.GetValue( row );
                    var parentToken = this.tables.CustomDebugInformationParentColumn.GetValue( row );
                
                    CoreTrace.DebugReader?.WriteLine( $"CustomDebugInformation[{i}]: Kind={kind}, ParentToken={parentToken}" );

                    this.tables.CustomDebugInformationValueColumn.GetValueBufferReader( row, out var value );
                
                    if ( kind == PortablePdbCustomDebugInformationKind.DefaultNamespace )
                    {
                        this.DeserializeDefaultNamespace( ref value );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.DynamicLocalVariables )
                    {
                        this.DeserializeDynamicLocalVariables( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.TupleElementNames )
                    {
                        this.DeserializeTupleElementNames( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.AsyncMethodSteppingInformationBlob )
                    {
                        this.DeserializeAsyncMethodSteppingInformation( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.EmbeddedSource )
                    {
                        this.DeserializeEmbeddedSource( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.SourceLink )
                    {
                        this.DeserializeSourceLink( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.StateMachineHoistedLocalScopes )
                    {
                        this.DeserializeStateMachineHoistedLocalScopes( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.CompilationOptions )
                    {
                        this.DeserializeCompilationOptions( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.CompilationMetadataReferences )
                    {
                        this.DeserializeCompilationMetadataReferences( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.TypeDefinitionDocuments )
                    {
                        this.DeserializeTypeDefinitionDocuments( ref value, parentToken );
                    }
                    else if ( kind == PortablePdbCustomDebugInformationKind.PrimaryConstructorInformationBlob )
                    {
                        this.DeserializePrimaryConstructorInformationBlob( ref value, parentToken );
                    }
                    else if (kind == PortablePdbCustomDebugInformationKind.EncLambdaAndClosureMap || kind == PortablePdbCustomDebugInformationKind.EncLocalSlotMap || kind == PortablePdbCustomDebugInformationKind.EncStateMachineStateMap)
                    {

                    }
                    else
                    {
                        // Kinds other than those handled above and the three edit-and-continue
                        // kinds, which pass through with no decoding and no error, are reported
                        // and skipped.
                        this.ErrorObserver.OnRecoverableError( $"Unsupported PortablePdbCustomDebugInformationKind: {kind}." );
                    }
                }
            }
        }

        /// <summary>
        /// Decodes async stepping data for the method at the parent token's row: a catch-handler
        /// offset, then parallel lists of yield and resume offsets.
        /// </summary>
        private void DeserializeAsyncMethodSteppingInformation( ref BufferReader reader, MetadataToken parentToken )
        {
            // Subtracting one maps a stored 0 to -1 and a stored 5 to 4.
            var catchHandlerOffset = reader.ReadInt32() - 1;

            var yieldOffsets = new List<int>();
            var resumeOffsets = new List<int>();

            // The rest of the blob is records of yield offset, resume offset and a compressed
            // method ordinal; the ordinal is read only to advance past it.
            while ( !reader.IsAtEnd )
            {
                yieldOffsets.Add( reader.ReadInt32() );
                resumeOffsets.Add( reader.ReadInt32() );

                _ = reader.ReadCompressedUInt32(); // Resume Method Ordinal.
            }
            
            this.allMethods[parentToken.Index].SetAsyncMethodSteppingInfo( catchHandlerOffset, yieldOffsets, resumeOffsets );
        }

        /// <summary>
        /// Reads UTF-8 element names until the blob ends and attaches them to the local variable or
        /// constant the parent token names; any other parent is reported and the names are dropped.
        /// </summary>
        private void DeserializeTupleElementNames( ref BufferReader reader, MetadataToken parentToken )
        {
            var elementNames = new List<string>();

            while ( !reader.IsAtEnd )
            {
                var elementName = reader.ReadStringUtf8();
                elementNames.Add( elementName );
            }

            ICustomDebuggingInformationOwner owner;
            switch ( parentToken.TokenType )
            {
                case TokenType.LocalVariable:
                    owner = this.allVariables[parentToken.Index];
                    break;
                case TokenType.LocalConstant:
                    owner = this.allConstants[parentToken.Index];
                    break;

                default:
                    this.ErrorObserver.OnRecoverableError( $"Invalid owner for TupleElementNames: {parentToken.TokenType}." );
                    return;
            }

            owner.InsertCustomDebuggingInformation( new PortablePdbTupleElementNamesInfo( elementNames ) );
        }

        /// <summary>
        /// Copies the whole blob as flag bytes, then attaches them to the variable or constant
        /// named by the parent token; with any other parent the copy is discarded after the error
        /// report.
        /// </summary>
        private void DeserializeDynamicLocalVariables( ref BufferReader reader, MetadataToken parentToken )
        {
            unsafe
            {
                var flags = new byte[reader.Size];

                fixed ( byte* flagsBuffer = flags )
                {
                    reader.ReadBytes( flagsBuffer, (int) reader.Size );
                }
            
                ICustomDebuggingInformationOwner owner;
            
                switch ( parentToken.TokenType )
                {
                    case TokenType.LocalVariable:
                        owner = this.allVariables[parentToken.Index];
                        break;
                    case TokenType.LocalConstant:
                        owner = this.allConstants[parentToken.Index];
                        break;

                    default:
                        this.ErrorObserver.OnRecoverableError( $"Invalid owner for DynamicLocalVariables: {parentToken.TokenType}." );
                        return;
                }

                var info = new PortablePdbDynamicLocalsInfo( flags );

                owner.InsertCustomDebuggingInformation( info );
            }
        }

        /// <summary>
        /// The whole blob is the namespace text and is attached to the module; no parent token is
        /// used.
        /// </summary>
        private void DeserializeDefaultNamespace( ref BufferReader reader )
        {
            var defaultNamespace = reader.ReadStringUtf8( (int) reader.Size );
            this.Module.InsertCustomDebuggingInformation( new PortablePdbDefaultNamespaceInfo( defaultNamespace ) );
        }

        /// <summary>
        /// The blob is pairs of Int32 start offset and length, so the scope count is the size
        /// divided by eight: 24 bytes give three scopes, and bytes after the last full pair are not
        /// read.
        /// </summary>
        private void DeserializeStateMachineHoistedLocalScopes( ref BufferReader reader, MetadataToken method )
        {
            var length = (int) ( reader.Size / sizeof( int ) / 2 );
            var scopes = new PortablePdbStateMachineHoistedLocalScope[length];

            for ( var i = 0; i < length; i++ )
            {
                var startOffset = reader.ReadInt32();
                // The stored length is turned into an end offset: start 10 with length 4 gives 14.
                var endOffset = startOffset + reader.ReadInt32();

                var scope = new PortablePdbStateMachineHoistedLocalScope( startOffset, endOffset );
                scopes[i] = scope;
            }

            this.allMethods[method.Index].StateMachineHoistedLocalScopes = scopes;
        }

        /// <summary>
        /// Passes the raw blob bytes, with no decoding here, to a PortablePdbEmbeddedSource set on
        /// the document at the parent token's row.
        /// </summary>
        private unsafe void DeserializeEmbeddedSource( ref BufferReader reader, MetadataToken document )
        {
            var size = reader.Size;
            var data = new byte[size];

            fixed ( byte* dataBuffer = data )
            {
                reader.ReadBytes( dataBuffer, (int) size );
            }

            var embeddedSource = new PortablePdbEmbeddedSource( data )
            {
                ParentToken = document
            };

            this.allDocuments[document.Index].EmbeddedSource = embeddedSource;
        }
        /// <summary>
        /// Passes the raw blob bytes, with no decoding here, to a PortablePdbSourceLink attached to
        /// the module.
        /// </summary>
        private unsafe void DeserializeSourceLink( ref BufferReader reader, MetadataToken parent )
        {
            var size = reader.Size;
            var data = new byte[size];

            fixed ( byte* dataBuffer = data )
            {
                reader.ReadBytes( dataBuffer, (int) size );
            }
            var sourceLink = new PortablePdbSourceLink( data )
            {
                ParentToken = parent
            };

            this.Module.InsertCustomDebuggingInformation( sourceLink );
        }

        /// <summary>
        /// Rebuilds a document name from its blob: a separator character followed by compressed
        /// blob-heap offsets of the parts. With separator '/' and parts "src" and "a.cs" the name
        /// is "src/a.cs".
        /// </summary>
        private unsafe string DeserializeDocumentName( BufferReader nameReader, out char separator )
        {
            // '\0' as separator means the parts are joined with nothing between them.
            separator = nameReader.ReadCharUtf8();
            var isFirstSegment = true;

            while ( nameReader.Offset < nameReader.Size )
            {
                // The separator goes before every part but the first, including parts whose offset
                // is zero.
                if ( !isFirstSegment && separator != '\0' )
                {
                    this.stringBuilder.Append( separator );
                }

                var segment = (int) nameReader.ReadCompressedUInt32();

                // Offset zero is an empty part, so a leading zero followed by "x" gives "/x".
                if ( segment != 0 )
                {
                    var buffer = this.metadataReader.GetBlobHeapSegment( segment );
                    var bufferReader = new BufferReader( buffer );
                    var s = Encoding.UTF8.GetString( (byte*) bufferReader.CurrentPosition, (int) bufferReader.Size );
                    this.stringBuilder.Append( s );
                }

                isFirstSegment = false;
            }

            var documentName = this.stringBuilder.ToString();

            // Resets the shared builder so the next name starts empty.
            this.stringBuilder.Length = 0;
            return documentName;
        }

        /// <summary>
        /// Reads name/value string pairs until the blob ends and attaches them, with the parent
        /// token, to the module as one PortablePdbCompilationOptions.
        /// </summary>
        private void DeserializeCompilationOptions( ref BufferReader reader, MetadataToken parent )
        {
            var optionList = new List<KeyValuePair<string, string>>();
            while ( reader.Offset < reader.Size )
            {
                var name = reader.ReadStringUtf8();
                var value = reader.ReadStringUtf8();
                CoreTrace.DebugReader?.WriteLine( $"CompilationOption[{name}] = {value}." );
                optionList.Add( new KeyValuePair<string, string>( name, value ) );
            }

            this.Module.InsertCustomDebuggingInformation( new PortablePdbCompilationOptions( optionList.ToArray() ) { ParentToken = parent } );
        }

        /// <summary>
        /// Reads reference records until the blob ends and attaches them, with the parent token, to
        /// the module as one PortablePdbCompilationMetadataReferences.
        /// </summary>
        private void DeserializeCompilationMetadataReferences( ref BufferReader reader, MetadataToken parent )
        {
            var referenceList = new List<PortablePdbCompilationMetadataReference>();
            while ( reader.Offset < reader.Size )
            {
                var name = reader.ReadStringUtf8();
                var aliases = reader.ReadStringUtf8();
                // Each record is name, aliases, a flags byte, a UInt32 timestamp, a UInt32 size
                // and an MVID GUID, read in that order.
                var flags = (PortablePdbEmbedInteropTypesFlags)reader.ReadByte();
                var timestamp = reader.ReadUInt32();
                var size = reader.ReadUInt32();
                reader.ReadGuid( out var mvid );

                CoreTrace.DebugReader?.WriteLine( $"CompilationMetadataReference({name}, {aliases}, {flags:x}, {timestamp:x}, {size}, {mvid})." );
                referenceList.Add( new PortablePdbCompilationMetadataReference( name, aliases, flags, timestamp, size, mvid ) );
            }
            this.Module.InsertCustomDebuggingInformation( new PortablePdbCompilationMetadataReferences( referenceList.ToArray() ) { ParentToken = parent } );
        }

        /// <summary>
        /// Collects the documents a type is defined in and stores them on the PortablePdbType for
        /// the parent type token.
        /// </summary>
        private void DeserializeTypeDefinitionDocuments( ref BufferReader reader, MetadataToken parent )
        {
            var documentList = new List<PortablePdbDocument>();
            while ( reader.Offset < reader.Size )
            {
                var documentIndex = reader.ReadCompressedUInt32();
                // Document indexes in this blob are one-based: 1 selects allDocuments[0].
                var document = this.allDocuments[documentIndex - 1];
                documentList.Add( document );

                CoreTrace.DebugReader?.WriteLine( $"TypeDefinitionDocument[{parent}] = {document.FileName}." );
            }

            // The PortablePdbType is created on first use by resolving the parent token through
            // the module reader; a later row for the same type reuses it and replaces its document
            // list.
            if ( allTypes[parent.Index - 1] == null )
            {
                allTypes[parent.Index - 1] = new PortablePdbType( (IType)this.Module.ModuleReader.ResolveToken( parent ) );
            }

            allTypes[parent.Index - 1].TypeDefinitionDocuments = documentList;
        }

        /// <summary>
        /// Records only that the method has primary-constructor information; the blob's content is
        /// not parsed, and a non-empty blob is merely traced.
        /// </summary>
        private void DeserializePrimaryConstructorInformationBlob( ref BufferReader reader, MetadataToken method )
        {
            CoreTrace.DebugReader?.WriteLine( $"PrimaryConstructorInformationBlob[{method}]." );

            if ( reader.Offset < reader.Size )
            {
                CoreTrace.DebugReader?.WriteLine( $"PrimaryConstructorInformationBlob is not empty." );
            }

            this.allMethods[method.Index].PrimaryConstructorInformation = new PortablePdbPrimaryConstructorInformation()
            {
                ParentToken = method
            };
        }

        /// <summary>
        /// Builds one PortablePdbMethod per MethodDebugInformation row with its decoded sequence
        /// points.
        /// </summary>
        private void ReadMethods()
        {
            using ( CoreTrace.DebugReader?.Activity( "Reading methods." ) )
            {
                for ( var i = 0; i < this.tables.MethodDebugInformationTable.RowCount; i++ )
                {
                    var row = this.tables.MethodDebugInformationTable.GetRow( i );
                    var documentToken = this.tables.MethodDebugInformationDocumentColumn.GetValue( row );
                    // A null Document column means the sequence point blob names its initial
                    // document in its header.
                    var document = documentToken.IsNull ? null : this.allDocuments[documentToken.Index];

                    this.tables.MethodDebugInformationSequencePointsColumn.GetValueBufferReader( row, out var sequencePointBlob );
                
                    var sequencePoints = this.DeserializeSequencePoints( sequencePointBlob, document );

                    // Row i describes the method definition with the same index, so the token is
                    // built from the Method table rather than the debug-information table.
                    this.allMethods[i] = new PortablePdbMethod( MetadataToken.CreateFromIndex( MetadataTableOrdinal.Method, i ), sequencePoints );

                    CoreTrace.DebugReader?.WriteLine( $"MethodDebuggingInformation[{i}] = {this.allMethods[i]}." );

                    // Per-point trace lines are written only when tracing is on and the method has
                    // sequence points.
                    if ( CoreTrace.DebugReader != null && sequencePoints != null )
                    {
                        foreach ( var sequencePoint in sequencePoints )
                        {
                            CoreTrace.DebugReader?.WriteLine( $"    {{{sequencePoint}}}" );
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decodes a sequence point blob into points; a null blob gives null rather than an empty
        /// array. Values are delta-encoded, and a zero delta can introduce a document switch, so
        /// decoding carries the current document and running positions across records.
        /// </summary>
        private SymbolSequencePoint[] DeserializeSequencePoints( BufferReader reader, PortablePdbDocument document )
        {
            if ( reader.IsNull )
                return null;

            var sequencePoints = new List<SymbolSequencePoint>();

            // Header
            {
                // Unused
                _ = reader.ReadCompressedUInt32();

                // Only when the row gave no document does the header carry a document index.
                if ( document == null )
                {
                    var documentIndex = (int) reader.ReadCompressedUInt32();
                    // Header document ids are one-based: 1 selects allDocuments[0]; 0 or a value
                    // above the document count ends parsing with an error and no points.
                    if ( documentIndex == 0 || documentIndex > this.allDocuments.Length )
                    {
                        this.ErrorObserver.OnRecoverableError( $"Invalid document id {documentIndex} encountered in the blob header. Total number of documents is {this.allDocuments.Length}." );
                        return null;
                    }


                    document = this.allDocuments[documentIndex - 1];
                }

                // Starting value of firstRecordLine; each later record adds its nonzero delta to
                // it.
                var firstRecordLine = (int) reader.ReadCompressedUInt32();

                // -1 marks that no visible point has been read yet, so the next visible point
                // gives its start as absolute values instead of deltas.
                var runningStartLine = -1;
                var runningStartColumn = -1;

                while ( true )
                {
                    var deltaLines = (int) reader.ReadCompressedUInt32();
                
                    int deltaColumns;
                
                    // A zero line delta at the end of the blob has no column field left, so the
                    // column delta is taken as 0 and the record becomes hidden.
                    if ( deltaLines == 0 && reader.IsAtEnd )
                    {
                        deltaColumns = 0;
                    }
                    else
                    {
                        // The column delta is unsigned when the line delta is zero and signed
                        // otherwise.
                        deltaColumns = deltaLines == 0 ? (int) reader.ReadCompressedUInt32() : reader.ReadCompressedInt32();
                    }

                    SymbolSequencePoint sequencePoint;

                    // A hidden point has no document and leaves the running start unchanged, so
                    // the next visible point's deltas are still relative to the last visible one.
                    if ( deltaLines == 0 && deltaColumns == 0 )
                    {
                        sequencePoint = new SymbolSequencePoint( firstRecordLine, 0xFEEFEE, 0, 0xFEEFEE, 0, null, null );
                    }
                    else
                    {
                        int startLine, startColumn;
                        // The first visible point gives start (10,5); a later one with deltas +2
                        // and -1 starts at (12,4).
                        if ( runningStartLine < 0 )
                        {
                            startLine = (int) reader.ReadCompressedUInt32();
                            startColumn = (int) reader.ReadCompressedUInt32();
                        }
                        else
                        {
                            var deltaStartLine = reader.ReadCompressedInt32();
                            var deltaStartColumn = reader.ReadCompressedInt32();
                            startLine = runningStartLine + deltaStartLine;
                            startColumn = runningStartColumn + deltaStartColumn;
                        }

                        runningStartLine = startLine;
                        runningStartColumn = startColumn;

                        // End is start plus the deltas: start (10,5) with deltaLines 0 and
                        // deltaColumns 8 ends at (10,13).
                        sequencePoint = new SymbolSequencePoint( firstRecordLine, startLine, startColumn, startLine + deltaLines, startColumn + deltaColumns, document, null );
                    }

                    sequencePoints.Add( sequencePoint );

                    if ( !reader.IsAtEnd )
                    {
                        while ( true )
                        {
                            // A nonzero value starts the next record and is added to
                            // firstRecordLine; zero introduces a document record whose one-based
                            // index switches the document for the points after it, after which the
                            // loop reads the next value.
                            var nextLine = (int) reader.ReadCompressedUInt32();

                            if ( nextLine != 0 )
                            {
                                firstRecordLine += nextLine;
                                break;
                            }

                            var nextDocumentIndex = (int) reader.ReadCompressedUInt32();

                            // An invalid index is reported and the previous document kept; the
                            // outer loop then reads the following value as a line delta.
                            if ( nextDocumentIndex == 0 || nextDocumentIndex > this.allDocuments.Length )
                            {
                                this.ErrorObserver.OnRecoverableError( $"Invalid document id {nextDocumentIndex} encountered in the document record. Total number of documents is {this.allDocuments.Length}." );
                                break;
                            }

                            document = this.allDocuments[nextDocumentIndex - 1];
                        }
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return sequencePoints.ToArray();
        }

        /// <summary>
        /// Looks up by the token's row index and returns the object ReadMethods built, with
        /// whatever later stages added to it.
        /// </summary>
        public IDebugMethod GetMethod(MetadataToken method)
        {
            return this.allMethods[method.Index];
        }
        
        internal IReadOnlyList<PortablePdbType> Types => allTypes;

        internal IReadOnlyList<PortablePdbDocument> Documents => allDocuments;

        /// <summary>
        /// The interface view is the same array, so its count equals the Document row count.
        /// </summary>
        IReadOnlyCollection<ISourceDocument> IDebugReader.Documents => allDocuments;

        /// <summary>
        /// Hands this reader, the module writer and the target file name to a new
        /// PortablePdbWriter.
        /// </summary>
        public IDebugWriter CreateWriter( ModuleWriter moduleWriter, string fileName )
        {
            return new PortablePdbWriter( this, moduleWriter, fileName );
        }
    }
}
