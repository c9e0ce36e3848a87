/*
 * Reads a Windows PDB through the DiaSymReader unmanaged symbol reader and turns its contents into
 * the module's debug model: documents, per-method sequence points, scope trees with locals,
 * constants and namespaces, async step info, source link or source server data, compiler info and
 * the entry point. The constructor does all loading up front in a fixed order. Documents come
 * first because sequence points find their documents through the URL map built at that stage.
 * Every native call goes through the Call, GetValue and GetData helpers, which sort HRESULTs in
 * IsHrFailure, trace results and pass unexpected codes to the error observer. Most loaders return
 * null at the first failure, so a broken part is left out instead of throwing. After construction
 * the reader answers GetMethod lookups from a token-keyed map and hands itself to a PdbWriter.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.DiaSymReader;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.Metadata;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;

// ReSharper disable MaximumChainedReferences

namespace PostSharp.Platform.WindowsPdb
{
    // This PDB reader operates similarly (but not identically) to the 'RoslynPdbReader'.
    // While the '.Roslyn' variant is completely static, this variant takes the dynamic route by leveraging the DIA unmanaged API.
    internal partial class PdbReader : IDebugReader
    {
        /// <summary>
        /// Documents that loaded successfully, in the order the symbol reader returned them. Only
        /// LoadDocuments fills this list, and Documents exposes it.
        /// </summary>
        private List<PdbDocument> _documents;
        /// <summary>
        /// Debug data keyed by method definition token. A method has an entry only when the symbol
        /// reader returned a non-null method object for it, so GetMethod yields null for every
        /// other token.
        /// </summary>
        private Dictionary<MetadataToken, PdbMethod> _methods;

        /// <summary>
        /// IsWindowsPdb compares these bytes with the start of a stream. The array's length also
        /// sets how many bytes are read for that comparison.
        /// </summary>
        private static readonly byte[] fullPdbMagic = { (byte)'M', (byte)'i', (byte)'c', (byte)'r', (byte)'o', (byte)'s',(byte)'o', (byte)'f', (byte)'t', (byte)' ', (byte)'C', (byte)'/', (byte)'C', (byte)'+', (byte)'+', (byte)' ', (byte)'M', (byte)'S', (byte)'F', (byte)' ', (byte)'7', (byte)'.', (byte)'0', (byte)'0', (byte)'\r', (byte)'\n', (byte)'\x1A', (byte)'D',  (byte)'S', (byte)'\0', (byte)'\0', (byte)'\0'};

        /// <summary>
        /// Gets the token of the entry point method specified by the current PDB.
        /// </summary>
        public MetadataToken EntryPointMethodToken { get; private set; }

        /// <summary>
        /// Gets metadata of the compiler that emitted the current PDB.
        /// </summary>
        public PdbCompilerInfo CompilerInfo { get; private set; }

        /// <inheritdoc />
        public byte[]? SourceServerData { get; private set; }

        /// <inheritdoc />
        public byte[]? SourceLinkData { get; private set; }

        /// <inheritdoc />
        public ModuleDeclaration Module { get; }

        /// <inheritdoc />
        public IDebugRecoverableErrorObserver ErrorObserver { get; }

        /// <inheritdoc />
        public IReadOnlyCollection<ISourceDocument> Documents => this._documents;

        /// <summary>
        /// Initializes a new instance of the <see cref="PdbReader"/> type.
        /// </summary>
        public PdbReader( ModuleDeclaration module, Stream pdbStream, IDebugRecoverableErrorObserver errorObserver )
        {
            // The module is set before any loading because the metadata provider, the method table
            // walk in LoadMethods, async kickoff resolution and signature parsing for locals and
            // constants all read from it.
            this.Module = module;
            this.ErrorObserver = errorObserver;
            this._documents = new List<PdbDocument>();
            this._methods = new Dictionary<MetadataToken, PdbMethod>();

            ISymUnmanagedReader3 reader;
            // Stays null when the document list can't be read. LoadMethods still runs in that
            // case, and its sequence points are then built without documents.
            Dictionary<string, PdbDocument>? documentMap;

            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "CreateSymReader" ) )
            {
                // Creates the native reader. The error text and exception out parameters are
                // discarded, and the result is cast straight to ISymUnmanagedReader3, which is the
                // interface every loader below receives.
                reader = (ISymUnmanagedReader3) SymUnmanagedFactory.CreateObject( isLockFreeReader: true, isThreadSafe: true, mayRejectAMD64: false, out string _, out Exception _ );

                // When benchmarking is active, the reader is wrapped so that its calls are
                // measured. Every later step then goes through the wrapped instance.
                if (CoreBenchmark.DebugReader != null)
                {
                    reader = BenchmarkingSymUnmanagedReader3.Wrap( reader );
                }
            }
            

            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "Initialize" ) )
            {
                // The symbol reader needs metadata access to resolve tokens, and this provider
                // gives it that access from the module.
                var metadataImport = SymUnmanagedReaderFactory.CreateSymReaderMetadataImport( new ModuleSymReaderMetadataProvider( module ) );
                // Binds the reader to the PDB stream. Every query made by the loaders below reads
                // through this binding, so the stream is used throughout the rest of the
                // constructor.
                reader.Initialize( pdbStream, metadataImport, null, null );
            }

            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "LoadDocuments" ) )
            {
                // Must run before LoadMethods, which needs the URL-to-document map produced here
                // to attach documents to sequence points.
                this.LoadDocuments( reader, out documentMap );
            }


            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "LoadMethods" ) )
            {
                // Walks every method definition of the module and stores the sequence points,
                // scope tree and async info of each method that has symbols.
                this.LoadMethods( reader, documentMap );
            }

            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "LoadMethodCustomDebugInformation" ) )
            {
                this.LoadMethodCustomDebugInformation( reader );
            }

            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "LoadSourceData" ) )
            {
                // Fills at most one of SourceLinkData and SourceServerData. Source link data wins
                // when both interfaces are available.
                this.LoadSourceData( reader );
            }

            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "LoadCompilerInfo" ) )
            {
                // CompilerInfo, and EntryPointMethodToken in the next step, keep their default
                // values when the PDB doesn't provide them.
                this.LoadCompilerInfo( reader );
            }

            using ( CoreBenchmark.DebugReader?.Measure( "WindowsPdb", "LoadEntryPoint" ) )
            {
                this.LoadEntryPoint( reader );
            }

        }


        /// <summary>
        /// Reads as many bytes as the signature holds and compares them byte for byte. The stream
        /// position moves forward by the bytes read, so it isn't where it started when this
        /// returns.
        /// </summary>
        internal static bool IsWindowsPdb(Stream reader)
        {
            byte[] magic = new byte[fullPdbMagic.Length];
            reader.Read( magic, 0, magic.Length );

            return BufferUtilities.CompareMemory( magic, fullPdbMagic );
        }

        /// <inheritdoc />
        public IDebugWriter CreateWriter( ModuleWriter moduleWriter, string fileName )
        {
            // The writer receives this reader along with the module writer and the target file
            // name, so it can draw on everything loaded here.
            return new PdbWriter( this, moduleWriter, fileName );
        }

        /// <inheritdoc />
        public IDebugMethod? GetMethod( MetadataToken method )
        {
            // Returns null for any token without symbol data, including tokens that don't name a
            // method definition at all.
            if ( this._methods.TryGetValue( method, out PdbMethod result ) )
                return result;
            else
                return null;
        }

        #region Load
        /// <summary>
        /// Tries ISymUnmanagedReader4 first and stores its bytes as source link data. Only when
        /// nothing was stored does it ask the source server module interface, and that result goes
        /// into SourceServerData.
        /// </summary>
        private unsafe void LoadSourceData( ISymUnmanagedReader3 unmanagedReader )
        {
            CoreTrace.DebugReader?.WriteLine( $"Loading source data." );

            if ( unmanagedReader is ISymUnmanagedReader4 reader4 )
            {
                // Only a result of 0 (S_OK) counts. Any other code, including S_FALSE, is treated
                // as no data, and the native pointer is then not read at all.
                if ( reader4.GetSourceServerData( out byte* serverData, out int sourceLength ) == 0 )
                {
                    this.SourceLinkData = new byte[sourceLength];
                    // Copies exactly sourceLength bytes from the native buffer into a new managed
                    // array, so later code works only on the managed copy.
                    Marshal.Copy( (IntPtr) serverData, this.SourceLinkData, 0, sourceLength );

                    try
                    {
                        // Decoding to UTF-8 happens only for the trace message. The ?. call skips
                        // building the string when tracing is off, and a decoding exception only
                        // produces another trace line without affecting the stored bytes.
                        CoreTrace.DebugReader?.WriteLine( $"Source link data: {Encoding.UTF8.GetString( this.SourceLinkData )}" );
                    }
                    catch ( Exception ex )
                    {
                        CoreTrace.DebugReader?.WriteLine( $"Error decoding source link data: {ex.Message}" );
                    }
                }
                else
                {
                    CoreTrace.DebugReader?.WriteLine( $"No source link data." );
                }
            }
            else
            {
                CoreTrace.DebugReader?.WriteLine( $"Reader does not support source link." );
            }


            // This fallback runs only when no source link data was stored, so the two properties
            // are never both set by this method.
            if ( this.SourceLinkData == null )
            {
                if ( unmanagedReader is ISymUnmanagedSourceServerModule serverModuleReader )
                {
                    // This interface returns the length before the pointer, the reverse of the
                    // ISymUnmanagedReader4 call above. Again, only a result of 0 leads to the
                    // copy.
                    if ( serverModuleReader.GetSourceServerData( out int sourceLength, out byte* serverData ) == 0 )
                    {
                        this.SourceServerData = new byte[sourceLength];
                        Marshal.Copy( (IntPtr) serverData, this.SourceServerData, 0, sourceLength );

                        try
                        {
                            CoreTrace.DebugReader?.WriteLine( $"Source server data: {Encoding.UTF8.GetString( this.SourceServerData )}" );
                        }
                        catch ( Exception ex )
                        {
                            CoreTrace.DebugReader?.WriteLine( $"Error decoding source link data: {ex.Message}" );
                        }
                    }
                    else
                    {
                        CoreTrace.DebugReader?.WriteLine( $"No source server data." );
                    }
                }
                else
                {
                    if ( this.SourceServerData == null )
                    {
                        CoreTrace.DebugReader?.WriteLine( $"Reader does not support server data." );
                    }
                }
            }
        }


        /// <summary>
        /// Uses the two-call pattern. The first call passes a zero-size buffer to learn the name
        /// length, and the second passes a buffer of that length and also yields the numeric
        /// fields.
        /// </summary>
        private void LoadCompilerInfo( ISymUnmanagedReader3 reader )
        {
            CoreTrace.DebugReader?.WriteLine( $"Loading compiler info." );

            if ( reader is ISymUnmanagedCompilerInfoReader compilerInfoReader )
            {
                // A buffer size of 0 and a null buffer, so only the length is filled. The numeric
                // values from this call are discarded and read again below.
                int hr = compilerInfoReader.GetCompilerInfo( out _, out _, out _, out _, 0, out int length, null );

                // IsPollHrFailure accepts S_FALSE here, so a PDB that reports an empty name still
                // goes on to the second call.
                if ( this.IsPollHrFailure( hr, "ISymUnmanagedCompilerInfoReader.GetCompilerInfo", "poll" ) )
                {
                    CoreTrace.DebugReader?.WriteLine( $"No compiler info." );

                    return;
                }

                var buffer = new char[length];

                if ( this.IsHrFailure( compilerInfoReader.GetCompilerInfo( out ushort language, out ushort languageVersion, out ushort compilerVersion, out ushort flags, length, out _, buffer ), "ISymUnmanagedCompilerInfoReader.GetCompilerInfo", "get" ) )
                {
                    CoreTrace.DebugReader?.WriteLine( $"Error getting compiler info." );

                    return;
                }

                // The reported length counts a terminating null character, which is dropped. For
                // example, a length of 4 gives a 3-character name, and a length of 0 gives an
                // empty name.
                string name = length > 0
                    ? new string( buffer, 0, buffer.Length - 1 )
                    : "";

                // Only reached when both calls passed IsHrFailure. On any earlier return
                // CompilerInfo keeps its default value.
                this.CompilerInfo = new PdbCompilerInfo( language, languageVersion, compilerVersion, flags, name );

                CoreTrace.DebugReader?.WriteLine( $"Compiler info: {this.CompilerInfo}" );
            }
            else
            {
                CoreTrace.DebugReader?.WriteLine( $"Reader does not support compiler info." );
            }
        }

        private void LoadEntryPoint( ISymUnmanagedReader3 reader )
        {
            CoreTrace.DebugReader?.WriteLine( $"Loading entry point." );

            // Only an exact S_OK sets the token. Any other code, including S_FALSE, leaves
            // EntryPointMethodToken at its default.
            int hr = reader.GetUserEntryPoint( out int entryPoint );

            if ( hr == 0 )
            {
                // The native API returns the token as a signed int. The unchecked cast to uint
                // keeps the bit pattern, so a method token such as 0x06000001 comes through
                // unchanged.
                this.EntryPointMethodToken = new MetadataToken( (uint) entryPoint );

                CoreTrace.DebugReader?.WriteLine( $"Entry point: {this.EntryPointMethodToken}" );
            }
            else
            {
                CoreTrace.DebugReader?.WriteLine( $"No entry point info." );
            }
        }

        private void LoadDocuments( ISymUnmanagedReader3 unmanagedReader, out Dictionary<string, PdbDocument>? documentMap )
        {
            CoreTrace.DebugReader?.WriteLine( $"Loading documents." );

            // GetData asks for the document count, then loads that many document objects. If
            // either step reports an error, the map stays null and no documents are loaded.
            if ( !this.GetData<ISymUnmanagedReader3, ISymUnmanagedDocument>(
                        unmanagedReader,
                        "ISymUnmanagedReader.GetDocuments",
                        ( reader, bufferLength, out count, buffer ) => reader.GetDocuments( bufferLength, out count, buffer ),
                        out var documents ) )
            {
                documentMap = null;

                return;
            }

            if ( documents == null )
            {
                documentMap = null;

                return;
            }

            documentMap = new Dictionary<string, PdbDocument>();

            // Each document loads on its own. One that fails is left out of both the list and the
            // map, while the rest still load.
            for ( int i = 0; i < documents.Length; i++ )
            {
                CoreTrace.DebugReader?.WriteLine( $"Loading document {i}." );
                var document = this.LoadDocument( documents[i] );
                if ( document == null )
                {
                    continue;
                }

                this._documents.Add( document );
                // The map is keyed by file name and written through the indexer. A later document
                // with the same name replaces the earlier entry in the map, while both stay in the
                // list.
                documentMap[document.FileName!] = document;
            }

            // The logged count is the number the reader returned, including any documents that
            // were skipped above.
            CoreTrace.DebugReader?.WriteLine( $"Loaded {documents.Length} documents from PDB." );
        }

        private void LoadMethods( ISymUnmanagedReader3 unmanagedReader, Dictionary<string, PdbDocument> documentMap )
        {
            CoreTrace.DebugReader?.WriteLine( $"Loading methods." );

            // Tries every row of the method definition table in index order. The table size is
            // read again on each iteration.
            for ( int i = 0; i < this.Module.Tables.GetTableSize( MetadataTableOrdinal.Method ); i++ )
            {
                MetadataToken metadataToken = MetadataToken.CreateFromIndex( MetadataTableOrdinal.Method, i );

                CoreTrace.DebugReader?.WriteLine( $"Loading method {metadataToken}." );

                // GetMethod can fail with a code that IsHrFailure lets through (E_FAIL or
                // E_NOTIMPL), and then the out value can be null. The null check skips such
                // methods, so methods without symbols get no entry.
                if ( this.GetValue<ISymUnmanagedReader3, int, ISymUnmanagedMethod>(
                            unmanagedReader,
                            (int) metadataToken.Value,
                            "ISymUnmanagedReader.GetMethod",
                            ( reader, token, out value ) => reader.GetMethod( token, out value ),
                            out ISymUnmanagedMethod method )
                        && method != null )
                {
                    // The three loaders are independent. Each returns null on its own failure, and
                    // the method is still stored with whatever parts were obtained.
                    PdbAsyncMethodInfo? asyncMethodInfo = this.LoadAsyncMethodInfo( method );
                    PdbScope scope = this.LoadScopes( method );
                    var sequencePoints = this.LoadSequencePoints( method, documentMap );

                    // Each loop index produces a distinct token, so every entry is written once.
                    this._methods[metadataToken] = new( metadataToken, asyncMethodInfo, sequencePoints, scope );
                }
            }
        }

        /// <summary>
        /// Reads the document properties one after another and gives up on the whole document,
        /// returning null, as soon as any of them fails. The embedded source is the one exception:
        /// failing to read it only leaves it null.
        /// </summary>
        private PdbDocument? LoadDocument( ISymUnmanagedDocument symDocument )
        {
            if ( !this.GetData<ISymUnmanagedDocument, char>(
                        symDocument,
                        "ISymUnmanagedDocument.GetUrl",
                        ( d, bufferSize, out count, buffer ) => d.GetUrl( bufferSize, out count, buffer ),
                        out var urlArray ) )
            {
                return null;
            }

            string? url;

            // The URL buffer ends with a null character that is dropped. For example, a
            // 5-character buffer gives a 4-character URL, and an empty buffer gives a null URL.
            if ( urlArray == null || urlArray.Length == 0 )
            {
                url = null;
            }
            else
            {
                url = new string( urlArray, 0, urlArray.Length - 1 );
            }

            if ( !this.GetValue<ISymUnmanagedDocument, Guid>(
                        symDocument,
                        "ISymUnmanagedDocument.GetLanguage",
                        ( d, ref value ) => d.GetLanguage( ref value ),
                        out Guid language ) )
            {
                return null;
            }

            if ( !this.GetValue<ISymUnmanagedDocument, Guid>(
                        symDocument,
                        "ISymUnmanagedDocument.GetLanguageVendor",
                        ( d, ref value ) => d.GetLanguageVendor( ref value ),
                        out Guid languageVendor ) )
            {
                return null;
            }

            if ( !this.GetValue<ISymUnmanagedDocument, Guid>(
                        symDocument,
                        "ISymUnmanagedDocument.GetDocumentType",
                        ( d, ref value ) => d.GetDocumentType( ref value ),
                        out Guid documentType ) )
            {
                return null;
            }

            if ( !this.GetValue<ISymUnmanagedDocument, Guid>(
                        symDocument,
                        "ISymDocument.GetChecksumAlgorithmId",
                        ( d, ref value ) => d.GetChecksumAlgorithmId( ref value ),
                        out Guid checksumAlgorithmId ) )
            {
                return null;
            }

            // The checksum uses the two-call GetData pattern, so a document without a checksum
            // gets an empty array, not null.
            if ( !this.GetData<ISymUnmanagedDocument, byte>(
                        symDocument,
                        "ISymUnmanagedDocument.GetChecksum",
                        ( d, bufferSize, out count, buffer ) => d.GetChecksum( bufferSize, out count, buffer ),
                        out byte[] checksum ) )
            {
                return null;
            }

            if ( !this.GetValue<ISymUnmanagedDocument, bool>(
                        symDocument,
                        "ISymDocument.HasEmbeddedSource",
                        ( d, out value ) => d.HasEmbeddedSource( out value ),
                        out bool hasEmbeddedSource ) )
            {
                return null;
            }

            byte[]? embeddedSource = null;
            // The embedded source length is read only when the document says it has embedded
            // source. Otherwise embeddedSource stays null.
            if ( hasEmbeddedSource )
            {
                if ( !this.GetValue<ISymUnmanagedDocument, int>(
                            symDocument,
                            "ISymDocument.GetSourceLength",
                            ( d, out value ) => d.GetSourceLength( out value ),
                            out int embeddedSourceLength ) )
                {
                    return null;
                }

                // A reported length of zero is treated the same as having no embedded source.
                if ( embeddedSourceLength == 0 )
                {
                    embeddedSource = null;
                }
                else
                {
                    embeddedSource = new byte[embeddedSourceLength];

                    if ( !this.GetData<ISymUnmanagedDocument, byte>(
                            symDocument,
                            embeddedSource,
                            "ISymDocument.GetSourceRange",
                            ( d, bufferLength, out count, buffer ) => d.GetSourceRange( 0, 0, int.MaxValue, int.MaxValue, bufferLength, out count, buffer ) ) )
                    {
                        // A failed or short read drops only the embedded source. The document
                        // itself is still returned below.
                        embeddedSource = null;
                    }
                }
            }

            return new( url, documentType, language, languageVendor, checksumAlgorithmId, checksum, embeddedSource );
        }

        private SymbolSequencePoint[]? LoadSequencePoints( ISymUnmanagedMethod symMethod, Dictionary<string, PdbDocument>? documentMap )
        {
            // Builds one SymbolSequencePoint per native sequence point. It returns null on any
            // read failure and also when the method has no points.
            if ( !this.GetValue<ISymUnmanagedMethod, int>(
                        symMethod,
                        "ISymUnmanagedMethod.GetSequencePointCount",
                        ( m, out value ) => m.GetSequencePointCount( out value ),
                        out int count ) )
            {
                return null;
            }

            // A method with no sequence points gets null, not an empty array.
            if ( count == 0 )
            {
                return null;
            }

            // The native call fills six parallel arrays, where index i of each array describes the
            // same sequence point. That is why all six are sized to the count read above.
            var offsets = new int[count];
            var documents = new ISymUnmanagedDocument[count];
            var startLines = new int[count];
            var startColumns = new int[count];
            var endLines = new int[count];
            var endColumns = new int[count];

            // Call passes the arrays to the lambda inside a tuple. The native call writes straight
            // into them, and the number of points it reports is discarded.
            if ( !this.Call<ISymUnmanagedMethod, (int count, int[] offsets, ISymUnmanagedDocument[] documents, int[] startLines, int[] startColumns, int[] endLines, int[] endColumns)>(
                        symMethod,
                        ( count, offsets, documents, startLines, startColumns, endLines, endColumns ),
                        "ISymUnmanagedMethod.GetSequencePoints",
                        ( m, arg ) => m.GetSequencePoints( arg.count, out _, arg.offsets, arg.documents, arg.startLines, arg.startColumns, arg.endLines, arg.endColumns ) ) )
            {
                return null;
            }

            var symbolSequencePoints = new SymbolSequencePoint[count];

            for ( int i = 0; i < count; i++ )
            {
                PdbDocument? documentReference = null;

                // A point gets a document only when a document map exists and the reader named a
                // document for that point.
                if ( documentMap != null && documents[i] != null )
                {
                    // The per-point document object is matched by re-reading its URL and looking
                    // that URL up in the map built by LoadDocuments. The URL is trimmed of its
                    // terminator the same way LoadDocument does it.
                    if ( !this.GetData<ISymUnmanagedDocument, char>(
                                documents[i],
                                "ISymUnmanagedDocument.GetUrl",
                                ( d, bufferSize, out value, buffer ) => d.GetUrl( bufferSize, out value, buffer ),
                                out var urlArray ) )
                    {
                        // Failing to read any single URL discards all sequence points of the
                        // method.
                        return null;
                    }

                    string? url;

                    if ( urlArray == null || urlArray.Length == 0 )
                    {
                        url = null;
                    }
                    else
                    {
                        url = new string( urlArray, 0, urlArray.Length - 1 );
                    }

                    // A URL missing from the map throws instead of returning null, unlike the
                    // other failures in this method.
                    if ( !documentMap.TryGetValue( url, out documentReference ) )
                    {
                        // Cannot find the document in the documents of PDB. Problem of Visual Studio?
                        throw new AssertionFailedException( "Could not find document " + url + "." );
                    }
                }

                // Offsets, lines and columns are copied index by index from the parallel arrays.
                // The last argument is null for every point built here.
                symbolSequencePoints[i] = new( offsets[i], startLines[i], startColumns[i], endLines[i], endColumns[i], documentReference, null );
            }

            return symbolSequencePoints;
        }

        private PdbAsyncMethodInfo? LoadAsyncMethodInfo( ISymUnmanagedMethod symMethod )
        {
            // Methods whose symbol object doesn't implement the async interface get null. So do
            // methods below that the PDB doesn't mark as async.
            if ( symMethod is not ISymUnmanagedAsyncMethod symAsyncMethod )
            {
                CoreTrace.DebugReader?.WriteLine( $"Method is not ISymUnmanagedAsyncMethod." );

                return null;
            }

            if ( !this.GetValue<ISymUnmanagedAsyncMethod, bool>(
                        symAsyncMethod,
                        "ISymUnmanagedAsyncMethod.IsAsyncMethod",
                        ( m, out value ) => m.IsAsyncMethod( out value ),
                        out var isAsyncMethod ) )
            {
                return null;
            }

            if ( !isAsyncMethod )
            {
                CoreTrace.DebugReader?.WriteLine( $"Method is not async." );

                return null;
            }

            if ( !this.GetValue<ISymUnmanagedAsyncMethod, int>(
                        symAsyncMethod,
                        "ISymUnmanagedAsyncMethod.GetKickoffMethod",
                        ( m, out value ) => m.GetKickoffMethod( out value ),
                        out var originalMethodToken ) )
            {
                return null;
            }

            // The kickoff token is resolved in the module and cast to a method definition. A token
            // for any other kind of declaration would make the cast throw.
            var originalMethod = (MethodDefDeclaration) Module.Tables.GetDeclaration( new( (uint) originalMethodToken ) );

            if ( !this.GetValue<ISymUnmanagedAsyncMethod, bool>(
                        symAsyncMethod,
                        "ISymUnmanagedAsyncMethod.HasCatchHandlerILOffset",
                        ( m, out value ) => m.HasCatchHandlerILOffset( out value ),
                        out var hasCatchHandler ) )
            {
                return null;
            }

            int catchHandlerOffset;

            // The catch handler offset is read only when the PDB says there is one.
            if ( hasCatchHandler )
            {
                if ( !this.GetValue<ISymUnmanagedAsyncMethod, int>(
                            symAsyncMethod,
                            "ISymUnmanagedAsyncMethod.GetCatchHandlerILOffset",
                            ( m, out value ) => m.GetCatchHandlerILOffset( out value ),
                            out catchHandlerOffset ) )
                {
                    return null;
                }
            }
            else
            {
                // -1 marks a method with no catch handler offset.
                catchHandlerOffset = -1;
            }

            if ( !this.GetValue<ISymUnmanagedAsyncMethod, int>(
                        symAsyncMethod,
                        "ISymUnmanagedAsyncMethod.GetAsyncStepInfoCount",
                        ( m, out value ) => m.GetAsyncStepInfoCount( out value ),
                        out var pdbStepCount ) )
            {
                return null;
            }

            // All three arrays are sized to the step count. A count of zero gives empty arrays,
            // and the native call still runs.
            var yieldOffsets = new int[pdbStepCount];
            var resumeOffsets = new int[pdbStepCount];
            var moveNextMethods = new int[pdbStepCount];

            // One native call fills all three arrays, matched by index: step i yields at
            // yieldOffsets[i] and resumes at resumeOffsets[i].
            if ( !this.Call<ISymUnmanagedAsyncMethod, (int count, int[] yieldOffsets, int[] resumeOffsets, int[] moveNextMethods)>(
                        symAsyncMethod,
                        ( count: pdbStepCount, yieldOffsets, resumeOffsets, moveNextMethods: moveNextMethods ),
                        "ISymUnmanagedAsyncMethod.GetAsyncStepInfo",
                        ( m, arg ) => m.GetAsyncStepInfo( arg.count, out _, arg.yieldOffsets, arg.resumeOffsets, arg.moveNextMethods ) ) )
            {
                return null;
            }

            // The result carries the resolved kickoff method, the catch handler offset and the
            // yield and resume offsets.
            return new PdbAsyncMethodInfo( originalMethod, catchHandlerOffset, yieldOffsets, resumeOffsets );
        }

        /// <summary>
        /// Loads a method's data.
        /// </summary>
        public PdbScope? LoadScopes( ISymUnmanagedMethod symMethod )
        {
            // Fetches the method's root scope. If that fails the result is null; otherwise
            // LoadScope builds the whole tree from the root.
            if ( !this.GetValue<ISymUnmanagedMethod, ISymUnmanagedScope>(
                        symMethod,
                        "ISymUnmanagedMethod.GetRootScope",
                        ( m, out value ) => m.GetRootScope( out value ),
                        out var symScope ) )
            {
                return null;
            }

            return this.LoadScope( symScope );
        }

        /// <summary>
        /// Loads a scope from a PDB.
        /// </summary>
        public PdbScope? LoadScope( ISymUnmanagedScope symScope )
        {
            // Load local scope data.
            if ( !this.GetValue<ISymUnmanagedScope, int>(
                        symScope,
                        "ISymUnmanagedScope.GetStartOffset",
                        ( s, out value ) => s.GetStartOffset( out value ),
                        out int startOffset ) )
            {
                // Returning null here, and at every later failure, discards the entire scope.
                // Parents also return null when a child does, so a single failure anywhere drops
                // the method's whole scope tree.
                return null;
            }

            if ( !this.GetValue<ISymUnmanagedScope, int>(
                        symScope,
                        "ISymUnmanagedScope.GetEndOffset",
                        ( s, out value ) => s.GetEndOffset( out value ),
                        out int endOffset ) )
            {
                return null;
            }

            // Load local variables.

            if ( !this.GetValue<ISymUnmanagedScope, int>(
                        symScope,
                        "ISymUnmanagedScope.GetLocalCount",
                        ( s, out value ) => s.GetLocalCount( out value ),
                        out int localCount ) )
            {
                return null;
            }

            ISymUnmanagedVariable[]? symVariables = null;

            // Locals are fetched only when the count is positive. Otherwise variables stays null
            // rather than becoming an empty array.
            if ( localCount > 0 )
            {
                symVariables = new ISymUnmanagedVariable[localCount];

                // The buffer is sized from GetLocalCount and filled in one call without asking for
                // its size first. The count the call reports is discarded.
                if ( !this.Call<ISymUnmanagedScope, (int bufferLength, ISymUnmanagedVariable[] buffer)>(
                            symScope,
                            ( bufferLength: localCount, buffer: symVariables ),
                            "ISymUnmanagedScope.GetLocals",
                            ( s, arg ) => s.GetLocals( arg.bufferLength, out _, arg.buffer ) ) )
                {
                    return null;
                }
            }

            PdbVariable[]? variables = null;

            if ( symVariables != null )
            {
                variables = new PdbVariable[symVariables.Length];

                for ( int i = 0; i < symVariables.Length; i++ )
                {
                    // LoadLocal returns null for any local it can't read, including locals whose
                    // address kind isn't an IL offset. That makes the whole scope fail.
                    variables[i] = this.LoadLocal( symVariables[i] )!;
                    if ( variables[i] == null )
                    {
                        return null;
                    }
                }
            }

            // Load local constants.
            ISymUnmanagedConstant[]? symConstants = null;

            // Constants can only be read through ISymUnmanagedScope2. A scope without that
            // interface gets null constants, and loading continues.
            if ( symScope is ISymUnmanagedScope2 symScope2 )
            {
                if ( !this.GetData<ISymUnmanagedScope2, ISymUnmanagedConstant>(
                            symScope2,
                            "ISymUnmanagedScope.GetConstants",
                            ( s, bufferLength, out count, buffer ) => s.GetConstants( bufferLength, out count, buffer ),
                            out symConstants ) )
                {
                    return null;
                }
            }

            PdbConstant[]? constants = null;

            // symConstants is null only when the scope lacks ISymUnmanagedScope2. A successful
            // read of zero constants gives an empty array, so constants becomes an empty array
            // too.
            if ( symConstants != null )
            {
                constants = new PdbConstant[symConstants.Length];

                for ( int i = 0; i < symConstants.Length; i++ )
                {
                    // Same rule as for locals: one unreadable constant makes the whole scope, and
                    // so every scope above it, return null.
                    constants[i] = this.LoadConstant( symConstants[i] )!;
                    if ( constants[i] == null )
                    {
                        return null;
                    }
                }
            }

            // Load local namespaces.
            if ( !this.GetData<ISymUnmanagedScope, ISymUnmanagedNamespace>(
                        symScope,
                        "ISymUnmanagedScope.GetNamespaces",
                        ( s, bufferLength, out count, buffer ) => s.GetNamespaces( bufferLength, out count, buffer ),
                        out var symNamespaces ) )
            {
                return null;
            }

            // Namespaces read through GetData come back as an empty array, not null, when the
            // scope has none, so the loop simply doesn't run.
            PdbNamespace[]? namespaces = null;

            if ( symNamespaces != null )
            {
                namespaces = new PdbNamespace[symNamespaces.Length];

                for ( int i = 0; i < symNamespaces.Length; i++ )
                {
                    namespaces[i] = this.LoadNamespace( symNamespaces[i] )!;
                    if ( namespaces[i] == null )
                    {
                        return null;
                    }
                }
            }

            // The scope is created before its children so that each loaded child can be attached
            // with AddChildScope. Children load depth first through the recursive call.
            var scope = new PdbScope( startOffset, endOffset, variables, constants, namespaces );

            // Load child scopes.

            if ( !this.GetData<ISymUnmanagedScope, ISymUnmanagedScope>(
                        symScope,
                        "ISymUnmanagedScope.GetChildren",
                        ( s, bufferLength, out count, buffer ) => s.GetChildren( bufferLength, out count, buffer ),
                        out var symChildScopes ) )
            {
                return null;
            }

            // GetData always returns a non-null array on success, so a scope without children just
            // skips the loop.
            for ( int i = 0; i < symChildScopes.Length; i++ )
            {
                // Activity groups the trace output of the nested load under this child's index.
                using ( CoreTrace.DebugReader?.Activity( $"Loading child scope {i}." ) )
                {
                    var childScope = this.LoadScope( symChildScopes[i] );
                    if ( childScope == null )
                    {
                        return null;
                    }

                    scope.AddChildScope( childScope );
                }
            }

            return scope;
        }

        #region Constants

        private unsafe PdbConstant? LoadConstant( ISymUnmanagedConstant symUnmanagedConstant )
        {
            // Builds a constant from its name, its value and a type parsed from its signature. It
            // returns null when the name, the value or an existing signature can't be read.
            if ( !this.GetData<ISymUnmanagedConstant, char>(
                        symUnmanagedConstant,
                        "ISymUnmanagedConstant.GetName",
                        ( c, bufferSize, out count, buffer ) => c.GetName( bufferSize, out count, buffer ),
                        out var chars ) )
            {
                return null;
            }

            // The terminating null character is dropped from the name. An empty buffer gives an
            // empty name.
            string? name = chars.Length != 0
                ? new string( chars, 0, chars.Length - 1 )
                : "";

            // The value comes back from the native call as an object and is passed to PdbConstant
            // unchanged.
            if ( !this.GetValue<ISymUnmanagedConstant, object>(
                        symUnmanagedConstant,
                        "ISymUnmanagedConstant.GetValue",
                        ( c, out value ) => c.GetValue( out value ),
                        out var value ) )
            {
                return null;
            }

            byte[]? constantSignature = null;

            // A call with a zero-size buffer checks whether a signature exists. Only S_OK leads to
            // the full read; any other code gives an empty signature and no type.
            if ( symUnmanagedConstant.GetSignature( 0, out _, null ) == HResult.S_OK )
            {
                if ( !this.GetData<ISymUnmanagedConstant, byte>(
                            symUnmanagedConstant,
                            "ISymUnmanagedConstant.GetSignature",
                            ( c, bufferLength, out count, buffer ) => c.GetSignature( bufferLength, out count, buffer ),
                            out constantSignature ) )
                {
                    return null;
                }
            }
            else
            {
                constantSignature = Array.Empty<byte>();
                CoreTrace.DebugReader?.WriteLine( $"No signature for constant {name}." );
            }

            ITypeSignature? type = null;

            // The signature bytes are pinned with fixed so BufferReader can read them through a
            // pointer, and the module reader parses a type signature from them. The length guard
            // also avoids taking the address of element 0 of an empty array, which would throw.
            if ( constantSignature.Length > 0 )
            {
                fixed ( byte* ptr = &constantSignature[0] )
                {
                    BufferReader reader = new( ptr, constantSignature.Length );

                    type = this.Module.ModuleReader.ReadTypeSignature( ref reader );
                }
            }

            return new PdbConstant( name, value, type );
        }

        #endregion

        #region Locals

        private unsafe PdbVariable? LoadLocal( ISymUnmanagedVariable symUnmanagedVariable )
        {
            // Builds a local from its name, its hidden flag and its address. It returns null
            // whenever one of these native reads fails or the local isn't addressed by IL offset.
            if ( !this.GetData<ISymUnmanagedVariable, char>(
                        symUnmanagedVariable,
                        "ISymUnmanagedVariable.GetName",
                        ( v, bufferSize, out count, buffer ) => v.GetName( bufferSize, out count, buffer ),
                        out var chars ) )
            {
                return null;
            }

            // The terminating null character is dropped from the name. An empty buffer gives an
            // empty name.
            string name = chars.Length != 0
                ? new string( chars, 0, chars.Length - 1 )
                : "";

            if ( !this.GetValue<ISymUnmanagedVariable, int>(
                        symUnmanagedVariable,
                        "ISymUnmanagedVariable.GetAttributes",
                        ( v, out value ) => v.GetAttributes( out value ),
                        out var attributes ) )
            {
                return null;
            }

            // Only the DebuggerHidden bit of the attribute flags is kept.
            bool isDebuggerHidden = (attributes & (int) VariableAttributes.DebuggerHidden) != 0;

            if ( !this.GetValue<ISymUnmanagedVariable, int>(
                        symUnmanagedVariable,
                        "ISymUnmanagedVariable.GetAddressKind",
                        ( v, out value ) => v.GetAddressKind( out value ),
                        out var addressKind ) )
            {
                return null;
            }

            // Only IL-addressed locals are handled. Any other address kind is reported as a
            // recoverable error and the local is dropped, which in turn drops its scope in
            // LoadScope.
            if ( addressKind != (int) VariableAddressKind.ILOffset )
            {
                this.ErrorObserver.OnRecoverableError( $"Encountered non-IL local variable." );
                return null;
            }

            // For an IL-addressed local, the first address field is the value passed on as the
            // variable's offset.
            if ( !this.GetValue<ISymUnmanagedVariable, int>(
                        symUnmanagedVariable,
                        "ISymUnmanagedVariable.GetAddressField1",
                        ( v, out value ) => v.GetAddressField1( out value ),
                        out var offset ) )
            {
                return null;
            }

            byte[]? localSignature = null;

            // Same zero-size check as for constants: only S_OK leads to a full signature read.
            if ( symUnmanagedVariable.GetSignature( 0, out _, null ) == HResult.S_OK )
            {
                if ( !this.GetData<ISymUnmanagedVariable, byte>(
                            symUnmanagedVariable,
                            "ISymUnmanagedVariable.GetSignature",
                            ( v, bufferLength, out count, buffer ) => v.GetSignature( bufferLength, out count, buffer ),
                            out localSignature ) )
                {
                    return null;
                }
            }
            else
            {
                localSignature = Array.Empty<byte>();
                CoreTrace.DebugReader?.WriteLine( $"No signature for variable {name}." );
            }

            ITypeSignature? type = null;

            if ( localSignature.Length > 0 )
            {
                fixed ( byte* ptr = &localSignature[0] )
                {
                    BufferReader reader = new( ptr, localSignature.Length );

                    type = this.Module.ModuleReader.ReadTypeSignature( ref reader );
                }
            }

            return new PdbVariable( name, isDebuggerHidden, offset, null );
        }

        #endregion

        #region Namespaces

        /// <summary>
        /// Loads a namespace from the PDB (and its children).
        /// </summary>
        public PdbNamespace? LoadNamespace( ISymUnmanagedNamespace symNamespaces )
        {
            // Load the namespace data.
            if ( !this.GetData<ISymUnmanagedNamespace, char>(
                        symNamespaces,
                        "ISymUnmanagedNamespace.GetName",
                        ( n, bufferSize, out count, buffer ) => n.GetName( bufferSize, out count, buffer ),
                        out var chars ) )
            {
                return null;
            }

            // The terminating null character is dropped from the name. An empty buffer gives an
            // empty name.
            string name = chars.Length != 0 ? new string( chars, 0, chars.Length - 1 ) : "";

            // Load the namespace variables.
            if ( !this.GetData<ISymUnmanagedNamespace, ISymUnmanagedVariable>(
                 symNamespaces,
                "ISymUnmanagedNamespace.GetVariables",
                ( n, bufferLength, out count, buffer ) => n.GetVariables( bufferLength, out count, buffer ),
                        out var symVariables ) && symVariables is { Length: > 0 } )
            {
                this.ErrorObserver.OnRecoverableError( $"Unexpected variables for namespace." );
                return null;
            }

            // Load sub-namespaces.
            if ( !this.GetData<ISymUnmanagedNamespace, ISymUnmanagedNamespace>(
                    symNamespaces,
                "ISymUnmanagedNamespace.GetNamespaces",
                ( n, bufferLength, out count, buffer ) => n.GetNamespaces( bufferLength, out count, buffer ),
                        out var symSubNamespaces ) && symSubNamespaces is { Length: > 0 } )
            {
                this.ErrorObserver.OnRecoverableError( $"Unexpected sub-namespaces for namespace." );
                return null;
            }

            // The namespace is built from its name alone.
            return new PdbNamespace( name );
        }

        #endregion

        #endregion

        #region Utilities

        /// <summary>
        /// Turns an HRESULT into a message. It uses the exception Marshal maps the code to, falls
        /// back to the text of the last Win32 error, and returns null when neither exists.
        /// </summary>
        private static string? GetExceptionForHrOrWin32( int hr )
        {
            var exception = Marshal.GetExceptionForHR( hr );

            if ( exception != null )
            {
                return exception.Message;
            }

            var error = Marshal.GetLastWin32Error();

            return error != 0 ? new Win32Exception( error ).Message : null;
        }

        private bool IsHrFailure( int hr, string context, string operation )
        {
            // The rules: 0 is success. E_NOTIMPL and E_FAIL are only traced and count as success,
            // so callers go on with whatever the out values hold. Other negative codes are
            // reported and stop the caller. S_FALSE stops the caller silently, and any other
            // positive code is reported and stops it.
            if ( hr < 0 )
            {
                switch ( hr )
                {
                    // Traced only, not reported, and treated as success.
                    case HResult.E_NOTIMPL:
                        CoreTrace.DebugReader?.WriteLine( $"{context} - {operation}: E_NOTIMPL" );

                        // This currently affects more than just optional members. For example, trying to enumerate methods via ISymUnmanagedReader5.GetSymAttribute fails with E_NOTIMPL (dotnet corefx #24069).

                        return false;

                    // Traced only, not reported, and treated as success. The caller must cope with
                    // a null result, which is why LoadMethods checks the method for null.
                    case HResult.E_FAIL:
                        CoreTrace.DebugReader?.WriteLine( $"{context} - {operation}: E_FAIL" );

                        // This returns E_FAIL with the updated Roslyn PDB modules, but a null sym document is returned eventually.

                        return false;

                    // Any other error code goes to the error observer as recoverable, and the
                    // caller is told to stop.
                    default:
                        this.ErrorObserver.OnRecoverableError( $"{context} - {operation}: error code {hr}" );

                        return true;
                }
            }
            else if ( hr is 1 or > 0 )
            {
                // The PDB addendum says that, for the 'poll' operation, the return code should be "S_OK" when successful and "S_FALSE" when the buffer size is 0.
                // On a 'get' operation, "S_FALSE" indicates that the buffer size has changed, and when the size is 0 no data can be returned.
                if ( hr == 1 )
                {
                    // For a plain get, S_FALSE stops the caller but isn't reported to the
                    // observer.
                    CoreTrace.DebugReader?.WriteLine( $"{context} - {operation}: S_FALSE" );
                    return true;
                }

                // Any other positive code is unexpected, so it is reported as well as stopping the
                // caller.
                this.ErrorObserver.OnRecoverableError( $"{context} - {operation}: error code {hr}" );

                return true;
            }

            return false;
        }

        private bool IsPollHrFailure( int hr, string context, string operation )
        {
            // The size query of the two-call pattern accepts S_FALSE. Every other code is judged
            // by IsHrFailure.
            if ( hr == 1 )
            {
                // The PDB addendum says that, for the 'poll' operation, the return code should be "S_OK" when successful and "S_FALSE" when the buffer size is 0.
                // On a 'get' operation, "S_FALSE" indicates that the buffer size has changed, and when the size is 0 no data can be returned.
                return false;
            }

            return this.IsHrFailure( hr, context, operation );
        }

        /// <summary>
        /// Lets Call run a native method with a bundle of inputs, usually a tuple of preallocated
        /// arrays that the native side fills.
        /// </summary>
        private delegate int Caller<TInterface, TArg>( TInterface target, TArg arg );

        private bool Call<TInterface, TArg>(
            TInterface target,
            TArg arg,
            string context,
            Caller<TInterface, TArg> caller )
        {
            // Runs the native call once and judges the result as a get. No value comes back from
            // here, so results arrive only through the arrays inside arg.
            int hr = caller( target, arg );
            if ( this.IsHrFailure( hr, context, "get" ) )
            {
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: success" );
            return true;
        }

        /// <summary>
        /// Shape of a native getter with one out result.
        /// </summary>
        private delegate int ValueGetterOut<TInterface, TValue>( TInterface target, out TValue value );

        private bool GetValue<TInterface, TValue>( TInterface target, string context, ValueGetterOut<TInterface, TValue> valueGetter, out TValue value )
        {
            // On failure value is reset to default, so callers never see a partial result. On
            // success the value is traced through its string form.
            var hr = valueGetter( target, out value );
            if ( this.IsHrFailure( hr, context, "get" ) )
            {
                value = default;
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: {value}" );

            return true;
        }

        /// <summary>
        /// Same as the getter above, with an input argument first, such as the method token that
        /// LoadMethods passes.
        /// </summary>
        private delegate int ValueGetterOut<TInterface, TArg, TValue>( TInterface target, TArg arg, out TValue value );

        private bool GetValue<TInterface, TArg, TValue>( TInterface target, TArg arg, string context, ValueGetterOut<TInterface, TArg, TValue> valueGetter, out TValue value )
        {
            // Same flow as the one-argument GetValue: a failure resets value to default and
            // returns false.
            var hr = valueGetter( target, arg, out value );
            if ( this.IsHrFailure( hr, context, "get" ) )
            {
                value = default;
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: {value}" );

            return true;
        }

        /// <summary>
        /// Shape of a native getter that takes its result by ref, as the Guid queries of documents
        /// do.
        /// </summary>
        private delegate int ValueGetterRef<TInterface, TValue>( TInterface target, ref TValue value );

        private bool GetValue<TInterface, TValue>( TInterface target, string context, ValueGetterRef<TInterface, TValue> valueGetter, out TValue value )
        {
            // A ref argument must be assigned before the call, so value starts at default. On
            // failure it is left as the native call set it.
            value = default;
            var hr = valueGetter( target, ref value );
            if ( this.IsHrFailure( hr, context, "get" ) )
            {
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: {value}" );

            return true;
        }

        /// <summary>
        /// Shape of the native array APIs. A call with bufferLength 0 and a null buffer reports the
        /// element count, and a call with a buffer fills it and reports how many elements were
        /// written.
        /// </summary>
        private delegate int DataGetter<TInterface, TData>( TInterface target, int bufferLength, out int count, TData[]? buffer );

        private bool GetData<TInterface, TData>( TInterface target, string context, DataGetter<TInterface, TData> dataGetter, out TData[] result )
        {
            // The first call passes size 0 and a null buffer to learn how many elements exist.
            if ( this.IsPollHrFailure( dataGetter( target, 0, out int size, null ), context, "poll" ) )
            {
                result = null!;
                return false;
            }

            // If no data present, exit with empty array.
            if ( size == 0 )
            {
                // No data counts as success, with an empty array rather than null, so callers can
                // read Length without checking for null.
                result = Array.Empty<TData>();
                return true;
            }

            // The second call fills a buffer of exactly the size reported by the first.
            var buffer = new TData[size];
            if ( this.IsHrFailure( dataGetter( target, size, out int loadedSize, buffer ), context, "load" ) )
            {
                result = null!;
                return false;
            }

            // The element count written must match the size from the first call. For example, if
            // the first call reports 12 characters and the second writes 10, a recoverable error
            // names Char[10] instead of 12 and the method returns false.
            if ( size != loadedSize )
            {
                // Intended amount of bytes could not be read for all document names.
                this.ErrorObserver.OnRecoverableError( $"{context}: loaded {typeof( TData ).Name}[{loadedSize}] instead of {size}" );
                result = null!;
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: loaded {typeof( TData ).Name}[{size}]" );
            result = buffer;

            return true;
        }

        private bool GetData<TInterface, TData>( TInterface target, TData[] buffer, string context, DataGetter<TInterface, TData> dataGetter )
        {
            // Caller-supplied buffer with a known length, such as the embedded source. This is a
            // single fill call with no size query, and the buffer has to come back completely
            // filled.
            if ( this.IsHrFailure( dataGetter( target, buffer.Length, out int loadedSize, buffer ), context, "load" ) )
            {
                return false;
            }

            if ( buffer.Length != loadedSize )
            {
                // Intended amount of bytes could not be read for all document names.
                this.ErrorObserver.OnRecoverableError( $"{context}: loaded {typeof( TData ).Name}[{loadedSize}] instead of {buffer.Length}" );
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: loaded {typeof( TData ).Name}[{buffer.Length}]" );

            return true;
        }

        /// <summary>
        /// Same size-then-fill shape as DataGetter, with an extra input argument passed ahead of
        /// the buffer length.
        /// </summary>
        private delegate int DataGetter<TInterface, TArg, TData>( TInterface target, TArg arg1, int bufferLength, out int count, TData[]? buffer );

        private bool GetData<TInterface, TArg, TData>( TInterface target, TArg arg, string context, DataGetter<TInterface, TArg, TData> dataGetter, out TData[] result )
        {
            // Same two-call pattern as the GetData without an argument, with arg passed to both
            // the size query and the fill call.
            if ( this.IsPollHrFailure( dataGetter( target, arg, 0, out int size, null ), context, "poll buffer size" ) )
            {
                result = null!;
                return false;
            }

            // If no attribute, exit with empty array.
            if ( size == 0 )
            {
                result = Array.Empty<TData>();
                return true;
            }

            var buffer = new TData[size];

            // Fills a buffer of the size reported above. A failure here returns false with a null
            // result.
            if ( this.IsHrFailure( dataGetter( target, arg, size, out int loadedSize, buffer ), context, "load data" ) )
            {
                result = null!;
                return false;
            }

            // The element count written must equal the size from the first call; a mismatch is
            // reported as recoverable and fails the read.
            if ( size != loadedSize )
            {
                // Intended amount of bytes could not be read for all document names.
                this.ErrorObserver.OnRecoverableError(
                    $"{context}: loaded {typeof( TData ).Name}[{loadedSize}] instead of {size}" );

                result = null!;
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: loaded {typeof( TData ).Name}[{size}]" );
            result = buffer;

            return true;
        }

        private bool GetData<TInterface, TArg, TData>( TInterface target, TArg arg, TData[] buffer, string context, DataGetter<TInterface, TArg, TData> dataGetter )
        {
            // Single fill of a caller-supplied buffer with an input argument. As with the other
            // buffer overload, anything short of a complete fill counts as failure.
            if ( this.IsHrFailure( dataGetter( target, arg, buffer.Length, out int loadedSize, buffer ), context, "load" ) )
            {
                return false;
            }

            if ( buffer.Length != loadedSize )
            {
                // Intended amount of bytes could not be read for all document names.
                this.ErrorObserver.OnRecoverableError( $"{context}: loaded {typeof( TData ).Name}[{loadedSize}] instead of {buffer.Length}" );
                return false;
            }

            CoreTrace.DebugReader?.WriteLine( $"{context}: loaded {typeof( TData ).Name}[{buffer.Length}]" );

            return true;
        }

        #endregion
    }
}
