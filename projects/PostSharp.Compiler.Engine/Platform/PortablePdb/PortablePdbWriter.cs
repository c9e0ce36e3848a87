/*
 * Collects a module's debug symbols while its methods are written and serializes them as a
 * portable PDB. Each call between OpenMethod and CloseMethod adds to the record of the current
 * method, keyed by that method's row id in the written MethodDef table; outside that pair the
 * current method is null and those calls throw. WriteToFile then walks every MethodDef row in
 * order, writing one MethodDebugInformation row each (an empty one for methods without symbols).
 * It then writes the LocalScope rows with their LocalVariable rows, then the async-stepping and
 * hoisted-scope custom debug information. The identifier made in the constructor is written both
 * into the PE's CodeView entry and into the PDB header, which ties the two files together.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Text;
using PostSharp.Reflection;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Platform.PortablePdb
{
    /// <summary>
    /// Writes the portable PDB of a module read with one (<see cref="PortablePdbReader.CreateWriter"/>): the documents of
    /// the sequence points, each method's sequence points (at the offsets of the written IL), its local scopes with their
    /// variables, the state-machine hoisted-variable scopes and async stepping information; the PE gets a CodeView debug directory naming the file
    /// and the PDB's identifier. The tables are built with System.Reflection.Metadata's <see cref="MetadataBuilder"/>
    /// and serialized by its <see cref="PortablePdbBuilder"/>.
    /// </summary>
    internal sealed class PortablePdbWriter : IDebugWriter
    {
        /// <summary>
        /// Start line that marks a hidden sequence point; such points, and any with a start line of
        /// zero or below, are written as hidden records.
        /// </summary>
        private const int hiddenLine = 0xFEEFEE;

        private readonly PortablePdbReader reader;
        private readonly ModuleWriter moduleWriter;
        private readonly string fileName;
        private readonly MetadataBuilder metadata = new MetadataBuilder();
        /// <summary>
        /// Documents already given a row, so each source document gets one Document row however
        /// many methods refer to it.
        /// </summary>
        private readonly Dictionary<ISourceDocument, DocumentHandle> documents = new Dictionary<ISourceDocument, DocumentHandle>();
        /// <summary>
        /// Collected symbols, keyed by the method's row id in the written module; WriteToFile looks
        /// each MethodDef row up here.
        /// </summary>
        private readonly Dictionary<int, MethodSymbols> methods = new Dictionary<int, MethodSymbols>();
        /// <summary>
        /// The same Guid and stamp go into the CodeView entry and the PDB header.
        /// </summary>
        private readonly BlobContentId pdbId;

        /// <summary>
        /// The method that the Define/Open/Close calls add to; null outside OpenMethod and
        /// CloseMethod.
        /// </summary>
        private MethodSymbols currentMethod;

        public PortablePdbWriter( PortablePdbReader reader, ModuleWriter moduleWriter, string fileName )
        {
            this.reader = reader;
            this.moduleWriter = moduleWriter;
            this.fileName = fileName;

            // The stamp is the first four bytes of a second random Guid, so both parts of the
            // identifier are random rather than a hash of the content.
            byte[] stamp = Guid.NewGuid().ToByteArray();
            this.pdbId = new BlobContentId( Guid.NewGuid(), BitConverter.ToUInt32( stamp, 0 ) );
        }

        public void OpenMethod( MethodDefDeclaration method, int[] localVariableIndexMapping )
        {
            // Row id after the module writer's token mapping, the row the MethodDef table of the
            // written module has.
            int rowId = this.moduleWriter.GetMappedDeclarationToken( method ).GetRowId();

            // Opening the same method again reuses its record: symbols of both openings
            // accumulate, and the mapping given first is kept.
            if ( !this.methods.TryGetValue( rowId, out this.currentMethod ) )
            {
                this.currentMethod = new MethodSymbols( rowId, localVariableIndexMapping );
                this.methods.Add( rowId, this.currentMethod );
            }
        }

        public void CloseMethod()
        {
            this.currentMethod = null;
        }

        public void SetAsyncSteppingInfo( int catchHandlerOffset, IReadOnlyList<int> yieldOffsets, IReadOnlyList<int> resumeOffsets )
        {
            // A later call replaces earlier info; WriteToFile reads resumeOffsets at each index of
            // yieldOffsets, so it needs at least as many items.
            this.currentMethod.AsyncSteppingInfo = (catchHandlerOffset, yieldOffsets, resumeOffsets);
        }

        public void DefineSequencePoints( IReadOnlyList<KeyValuePair<int, SymbolSequencePoint>> sequencePoints )
        {
            // Kept as given; duplicates and ordering are settled in AddMethodDebugInformation.
            this.currentMethod.SequencePoints.AddRange( sequencePoints );
        }

        public void OpenScope( IDebugLocalScopeMembers scope, int startOffset )
        {
            this.currentMethod.OpenScopes.Push( (scope, startOffset) );
        }

        public void CloseScope( IDebugLocalScopeMembers scope, int endOffset )
        {
            // A scope left open (the root scope of a method without symbols) is dropped with the ones opened after it.
            while ( this.currentMethod.OpenScopes.Count > 0 )
            {
                var (openScope, startOffset) = this.currentMethod.OpenScopes.Pop();
                if ( openScope == scope )
                {
                    // E.g. open A at 0, open B at 4, close A at 20: B is popped and dropped, A is
                    // recorded as [0, 20). Closing a scope never opened empties the stack and
                    // records nothing.
                    this.currentMethod.Scopes.Add( (scope, startOffset, endOffset) );
                    return;
                }
            }
        }

        public void DefineStateMachineHoistedLocalScope( int field, int startOffset, int endOffset )
        {
            // Only the IL range is kept; ranges are written in the order of the calls.
            this.currentMethod.HoistedLocalScopes.Add( (startOffset, endOffset) );
        }

        public void Prepare()
        {
        }

        public int DebugDirectoryCount => 1;

        /// <summary>
        /// Writes the CodeView entry of a portable PDB: <c>RSDS</c>, the PDB's Guid, age 1 and the file name.
        /// </summary>
        public unsafe void WriteDebugDirectory( int index, DebugDirectory* debugDirectory, BufferWriter writer, Action<Action> addFixupAction )
        {
            debugDirectory->Type = DebugDirectoryType.CodeView;
            debugDirectory->MajorVersion = 0x0100;
            debugDirectory->MinorVersion = 0x504D;
            // The stamp of the PDB identifier, the same value the PDB header receives.
            debugDirectory->TimeDateStamp = this.pdbId.Stamp;

            writer.WriteBytes( Encoding.ASCII.GetBytes( "RSDS" ) );
            writer.WriteGuid( this.pdbId.Guid );
            writer.WriteUInt32( 1 );
            writer.WriteNullTerminatedStringUtf8( this.fileName );
        }

        public void WriteToFile()
        {
            int[] tableSizes = this.moduleWriter.GetTableSizes();
            // The MethodDebugInformation table needs one row per MethodDef row, in row order, so
            // every row id from 1 to this count is visited.
            int methodCount = tableSizes[(int) TableIndex.MethodDef];

            List<(MethodSymbols Method, IDebugLocalScopeMembers Scope, int Start, int End)> scopes = new List<(MethodSymbols, IDebugLocalScopeMembers, int, int)>();

            for ( int rowId = 1; rowId <= methodCount; rowId++ )
            {
                if ( this.methods.TryGetValue( rowId, out MethodSymbols method ) )
                {
                    this.AddMethodDebugInformation( method );
                    // Scopes of all methods are gathered so they can be sorted across the whole
                    // table below.
                    scopes.AddRange( method.Scopes.Select( s => (method, s.Scope, s.Start, s.End) ) );
                }
                else
                {
                    // An empty row keeps the rows aligned with the MethodDef rows.
                    this.metadata.AddMethodDebugInformation( default, default );
                }
            }

            // Local scopes sorted by method, then start offset, then length (descending), their variables in the same
            // order.
            foreach ( var scope in scopes.OrderBy( s => s.Method.RowId ).ThenBy( s => s.Start ).ThenByDescending( s => s.End - s.Start ) )
            {
                // The next LocalVariable row; a scope's variables run up to the next scope's first
                // variable, so a scope that adds none gets an empty list.
                LocalVariableHandle firstVariable = MetadataTokens.LocalVariableHandle( this.metadata.GetRowCount( TableIndex.LocalVariable ) + 1 );

                foreach ( IDebugLocalVariable variable in scope.Scope.Variables )
                {
                    // Ordinal remapped when the mapping covers it; a negative mapped slot is
                    // skipped. E.g. mapping {2, -1}: ordinal 0 becomes slot 2, ordinal 1 is
                    // skipped, ordinal 5 stays 5.
                    int slot = variable.Ordinal;
                    if ( scope.Method.LocalVariableIndexMapping != null && slot < scope.Method.LocalVariableIndexMapping.Length )
                        slot = scope.Method.LocalVariableIndexMapping[slot];

                    if ( slot < 0 )
                        continue;

                    this.metadata.AddLocalVariable( variable.IsDebuggerHidden ? LocalVariableAttributes.DebuggerHidden : LocalVariableAttributes.None,
                                                    slot, this.metadata.GetOrAddString( variable.Name ?? "" ) );
                }

                // No import scope, and the constant list starts at the next LocalConstant row,
                // which this writer never adds to, so it is empty; the length is end minus start.
                this.metadata.AddLocalScope( MetadataTokens.MethodDefinitionHandle( scope.Method.RowId ), default, firstVariable,
                                             MetadataTokens.LocalConstantHandle( this.metadata.GetRowCount( TableIndex.LocalConstant ) + 1 ),
                                             scope.Start, scope.End - scope.Start );
            }

            foreach ( MethodSymbols method in this.methods.Values.Where( m => m.AsyncSteppingInfo != null ).OrderBy( m => m.RowId ) )
            {
                var (catchHandlerOffset, yieldOffsets, resumeOffsets) = method.AsyncSteppingInfo.Value;
                BlobBuilder blob = new BlobBuilder();
                // The offset is stored plus one, zero meaning none: -1 gives 0, 0x10 gives 0x11.
                blob.WriteUInt32( catchHandlerOffset < 0 ? 0 : (uint) catchHandlerOffset + 1 );
                for ( int i = 0; i < yieldOffsets.Count; i++ )
                {
                    blob.WriteUInt32( (uint) yieldOffsets[i] );
                    blob.WriteUInt32( (uint) resumeOffsets[i] );
                    // Each yield/resume pair is followed by the row of the method that resumes,
                    // here the same method.
                    blob.WriteCompressedInteger( method.RowId );
                }

                this.metadata.AddCustomDebugInformation( MetadataTokens.MethodDefinitionHandle( method.RowId ),
                                                         this.metadata.GetOrAddGuid( PortablePdbCustomDebugInformationKind.AsyncMethodSteppingInformationBlob ),
                                                         this.metadata.GetOrAddBlob( blob ) );
            }

            foreach ( MethodSymbols method in this.methods.Values.Where( m => m.HoistedLocalScopes.Count > 0 ).OrderBy( m => m.RowId ) )
            {
                BlobBuilder blob = new BlobBuilder();
                foreach ( var (start, end) in method.HoistedLocalScopes )
                {
                    // Each range as start and length: (4, 30) is written as 4 and 26.
                    blob.WriteUInt32( (uint) start );
                    blob.WriteUInt32( (uint) ( end - start ) );
                }

                this.metadata.AddCustomDebugInformation( MetadataTokens.MethodDefinitionHandle( method.RowId ),
                                                         this.metadata.GetOrAddGuid( PortablePdbCustomDebugInformationKind.StateMachineHoistedLocalScopes ),
                                                         this.metadata.GetOrAddBlob( blob ) );
            }

            // Row counts of the module's type-system tables, which the PDB header records; indexes
            // after GenericParamConstraint or beyond the module's array count as 0.
            ImmutableArray<int> rowCounts = Enumerable.Range( 0, MetadataTokens.TableCount )
                                                      .Select( i => i < tableSizes.Length && i <= (int) TableIndex.GenericParamConstraint ? tableSizes[i] : 0 )
                                                      .ToImmutableArray();

            // The entry point's row in the written module, or the nil handle when the module has
            // none that is a MethodDef.
            MethodDefinitionHandle entryPointHandle = this.moduleWriter.Module.EntryPoint is MethodDefDeclaration entryPointMethod
                ? MetadataTokens.MethodDefinitionHandle( this.moduleWriter.GetMappedDeclarationToken( entryPointMethod ).GetRowId() )
                : default;

            BlobBuilder pdb = new BlobBuilder();
            // The id provider returns the identifier made in the constructor instead of one
            // derived from the content, so it matches the CodeView entry.
            new PortablePdbBuilder( this.metadata, rowCounts, entryPointHandle, _ => this.pdbId ).Serialize( pdb );

            using ( FileStream stream = File.Create( this.fileName ) )
            {
                pdb.WriteContentTo( stream );
            }
        }

        private void AddMethodDebugInformation( MethodSymbols method )
        {
            // Sequence points by offset, one per offset (the last one given), as the blob requires increasing offsets.
            List<SymbolSequencePoint> points = method.SequencePoints
                                                     .GroupBy( p => p.Key )
                                                     .OrderBy( g => g.Key )
                                                     .Select( g => new SymbolSequencePoint( g.Key, g.Last().Value.StartLine, g.Last().Value.StartColumn, g.Last().Value.EndLine,
                                                                                            g.Last().Value.EndColumn, g.Last().Value.SourceDocument, g.Last().Value.Tag ) )
                                                     .ToList();

            // A method with no points still needs its row, empty, to keep the alignment.
            if ( points.Count == 0 )
            {
                this.metadata.AddMethodDebugInformation( default, default );
                return;
            }

            // The first non-null document; if every point's document is it or null, it goes in the
            // row and the blob needs no initial document.
            ISourceDocument firstDocument = points.Select( p => p.SourceDocument ).FirstOrDefault( d => d != null );
            bool singleDocument = points.All( p => p.SourceDocument == null || p.SourceDocument == firstDocument );
            DocumentHandle document = firstDocument == null ? default : this.GetDocument( firstDocument );

            BlobBuilder blob = new BlobBuilder();
            blob.WriteCompressedInteger( 0 ); // LocalSignature: the types of the locals are the method body's.

            // With several documents the row's document is nil and the blob starts with the first
            // one's row number.
            if ( !singleDocument )
                blob.WriteCompressedInteger( MetadataTokens.GetRowNumber( document ) );

            ISourceDocument currentDocument = firstDocument;
            int previousOffset = -1;
            int previousStartLine = -1, previousStartColumn = -1;

            foreach ( SymbolSequencePoint point in points )
            {
                // A change of document is a record of offset delta 0 followed by the new row
                // number; a point without a document stays in the current one.
                if ( point.SourceDocument != null && point.SourceDocument != currentDocument )
                {
                    blob.WriteCompressedInteger( 0 );
                    blob.WriteCompressedInteger( MetadataTokens.GetRowNumber( this.GetDocument( point.SourceDocument ) ) );
                    currentDocument = point.SourceDocument;
                }

                // The first offset is absolute, later ones are deltas: offsets 0, 5, 12 give 0, 5,
                // 7.
                blob.WriteCompressedInteger( previousOffset < 0 ? point.Offset : point.Offset - previousOffset );
                previousOffset = point.Offset;

                // Hidden points write zero line and column deltas and leave the previous start
                // line and column unchanged.
                if ( point.StartLine == hiddenLine || point.StartLine <= 0 )
                {
                    blob.WriteCompressedInteger( 0 );
                    blob.WriteCompressedInteger( 0 );
                    continue;
                }

                int deltaLines = point.EndLine - point.StartLine;
                int deltaColumns = point.EndColumn - point.StartColumn;
                blob.WriteCompressedInteger( deltaLines );

                if ( deltaLines == 0 )
                    blob.WriteCompressedInteger( deltaColumns );
                else
                    blob.WriteCompressedSignedInteger( deltaColumns );

                // The first visible point writes its start as absolute values, later ones as
                // signed deltas: 10:5 then 12:9 gives +2 and +4.
                if ( previousStartLine < 0 )
                {
                    blob.WriteCompressedInteger( point.StartLine );
                    blob.WriteCompressedInteger( point.StartColumn );
                }
                else
                {
                    blob.WriteCompressedSignedInteger( point.StartLine - previousStartLine );
                    blob.WriteCompressedSignedInteger( point.StartColumn - previousStartColumn );
                }

                previousStartLine = point.StartLine;
                previousStartColumn = point.StartColumn;
            }

            // When firstDocument is null, document is the nil handle too.
            this.metadata.AddMethodDebugInformation( singleDocument ? document : default, this.metadata.GetOrAddBlob( blob ) );
        }

        /// <summary>
        /// Gets the row of a document, added with its name (in the blob form of the Document table, split at the path
        /// separator), language and checksum as read.
        /// </summary>
        private DocumentHandle GetDocument( ISourceDocument document )
        {
            if ( this.documents.TryGetValue( document, out DocumentHandle handle ) )
                return handle;

            PortablePdbDocument portableDocument = document as PortablePdbDocument;
            // Documents not read from a portable PDB are split at '/'.
            char separator = portableDocument?.Separator ?? '/';

            BlobBuilder name = new BlobBuilder();
            name.WriteByte( (byte) separator );
            // A '\0' separator writes the whole name as one part; "src/a.cs" with '/' writes '/'
            // then the blob offsets of "src" and "a.cs".
            foreach ( string part in separator == '\0' ? new[] { document.FileName } : document.FileName.Split( separator ) )
            {
                name.WriteCompressedInteger( MetadataTokens.GetHeapOffset( this.metadata.GetOrAddBlobUTF8( part ) ) );
            }

            handle = this.metadata.AddDocument(
                this.metadata.GetOrAddBlob( name ),
                portableDocument == null || portableDocument.HashAlgorithm == Guid.Empty ? default : this.metadata.GetOrAddGuid( portableDocument.HashAlgorithm ),
                portableDocument?.Hash == null ? default : this.metadata.GetOrAddBlob( portableDocument.Hash ),
                document.Language == Guid.Empty ? default : this.metadata.GetOrAddGuid( document.Language ) );

            this.documents.Add( document, handle );
            return handle;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Symbols collected for one method until WriteToFile writes them.
        /// </summary>
        private sealed class MethodSymbols
        {
            public MethodSymbols( int rowId, int[] localVariableIndexMapping )
            {
                this.RowId = rowId;
                this.LocalVariableIndexMapping = localVariableIndexMapping;
            }

            public int RowId { get; }

            public int[] LocalVariableIndexMapping { get; }

            public List<KeyValuePair<int, SymbolSequencePoint>> SequencePoints { get; } = new List<KeyValuePair<int, SymbolSequencePoint>>();

            public Stack<(IDebugLocalScopeMembers Scope, int Start)> OpenScopes { get; } = new Stack<(IDebugLocalScopeMembers, int)>();

            public List<(IDebugLocalScopeMembers Scope, int Start, int End)> Scopes { get; } = new List<(IDebugLocalScopeMembers, int, int)>();

            public List<(int Start, int End)> HoistedLocalScopes { get; } = new List<(int, int)>();

            public (int CatchHandlerOffset, IReadOnlyList<int> YieldOffsets, IReadOnlyList<int> ResumeOffsets)? AsyncSteppingInfo { get; set; }
        }
    }
}
