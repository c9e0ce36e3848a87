/*
 * Writes a Windows PDB for a rewritten module through the native DiaSymReader writer, remapping
 * method, type and entry-point tokens through the ModuleWriter. The constructor initializes the
 * native writer against the target file or, in deterministic mode, against an in-memory stream.
 * Per method, callers use OpenMethod, nested OpenScope/CloseScope pairs, sequence points, async
 * and hoisted-scope data, then CloseMethod, while a PdbCustomMetadataWriter collects custom debug
 * info alongside. WriteToFile adds module-level data and closes the writer; in deterministic mode
 * it derives the PDB id from a SHA-256 hash, which a CodeView directory fixup writes later.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.DiaSymReader;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Binary.Debug;
using PostSharp.Sdk.Binary.NativeStructures;
using PostSharp.Sdk.Buffers;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Platform.NetFramework;
using PostSharp.Platform.WindowsPdb.CustomDebugInfo;

namespace PostSharp.Platform.WindowsPdb;

internal class PdbWriter : IDebugWriter, IDisposable
{
    /// <summary>
    /// Source of the documents, source-link and source-server data, compiler info and entry-point
    /// token copied into the new PDB.
    /// </summary>
    private readonly PdbReader reader;
    private readonly ModuleWriter moduleWriter;
    private readonly PdbCustomMetadataWriter customMetadataWriter;
    /// <summary>
    /// Used only in deterministic mode; it holds the whole PDB until WriteToFile hashes it and
    /// copies it to the file.
    /// </summary>
    private readonly ComMemoryStream stream;

    /// <summary>
    /// Scopes open in the current method; an empty stack in OpenScope marks the root scope, where
    /// method-level imports are handled.
    /// </summary>
    private readonly Stack<IDebugLocalScopeMembers> scopes = new Stack<IDebugLocalScopeMembers>( 64 );

    private ISymUnmanagedWriter2 unmanagedWriter;
    /// <summary>
    /// Null when the native writer lacks the async interface, in which case async stepping info and
    /// kickoff methods are skipped.
    /// </summary>
    private readonly ISymUnmanagedAsyncMethodPropertiesWriter asyncMethodPropertyWriter;

    /// <summary>
    /// Set once the native writer has been closed, so Dispose aborts only an unfinished writer.
    /// </summary>
    private bool closed;
    private readonly string fileName;
    /// <summary>
    /// Indexed by hoisted field number minus one; grows on demand in
    /// DefineStateMachineHoistedLocalScope and is cleared in CloseMethod.
    /// </summary>
    private StateMachineHoistedLocalScope[] hoistedLocalScopes = new StateMachineHoistedLocalScope[32];
    /// <summary>
    /// Highest hoisted field number recorded for the current method, which is how many slots
    /// CloseMethod flushes.
    /// </summary>
    private int iteratorScopesLength;
    private MetadataToken currentMethodToken;
    /// <summary>
    /// Maps a local's ordinal to its slot in the written body; negative entries mean the local is
    /// gone. Null means ordinals are used unchanged.
    /// </summary>
    private int[] localVariableIndexMapping;
    private MethodDefDeclaration currentMethod;
    /// <summary>
    /// Built once in the constructor so DefineLocalVariable can turn a local's signature into a
    /// type without calling FixType each time.
    /// </summary>
    private readonly Dictionary<ITypeSignature, IType> typeSignatureToTypeMap = new Dictionary<ITypeSignature, IType>();
    /// <summary>
    /// Import references found at the root scope of the current method, handed to the custom
    /// metadata writer in CloseMethod and then cleared.
    /// </summary>
    private PdbScopeImportReferences currentImportReferences;
    private readonly bool isDeterministic;
    /// <summary>
    /// Computed from the PDB hash in WriteToFile; the CodeView fixup reads it later, so it stays
    /// default until then.
    /// </summary>
    private ModuleId pdbId;
    /// <summary>
    /// Written both into the PDB signature and into the CodeView header so the two match.
    /// </summary>
    private const uint age = 1;

    public IDebugRecoverableErrorObserver ErrorObserver { get; }

    public PdbWriter(PdbReader reader, ModuleWriter moduleWriter, string fileName)
    {
        this.reader = reader;
        this.ErrorObserver = moduleWriter.Module;
        // The full path is also written into the module's debug directory.
        this.fileName = Path.GetFullPath(fileName);
        this.moduleWriter = moduleWriter;
        this.isDeterministic = moduleWriter.PeWriter.Options.Deterministic;

        CoreTrace.DebugWriter?.WriteLine("Initialize");

        string directory = Path.GetDirectoryName(this.fileName);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // Any existing PDB is deleted first; in deterministic mode the file is only created again
        // in WriteToFile.
        if (File.Exists(this.fileName))
        {
          File.Delete(this.fileName);
        }

       

        this.unmanagedWriter =
            (ISymUnmanagedWriter2) SymUnmanagedFactory.CreateObject(false, true, isDeterministic, out string _, out Exception createException);

        // A null result means creation failed; the exception reported by the factory is folded
        // into the message.
        if (this.unmanagedWriter == null)
        {
            throw new InvalidOperationException(string.Format("Could not obtain the ISymUnmanagedWriter2 object: {0}", createException));
        }

        // Deterministic output needs ISymUnmanagedWriter8, which can target a stream; a writer
        // without it is rejected with NotSupportedException.
        if (isDeterministic)
        {
            if (unmanagedWriter is ISymUnmanagedWriter8 writer8)
            {
                stream = new ComMemoryStream(32768);
                writer8.InitializeDeterministic(new MetaDataEmitImpl(moduleWriter), stream);
            }
            else
            {
                throw new NotSupportedException();
            }
        }
        else
        {
            try
            {
                this.unmanagedWriter.Initialize(new MetaDataEmitImpl(moduleWriter), this.fileName, IntPtr.Zero, true);
            }
            catch (COMException ce)
            {
                // This COM error code is treated as the PDB being in use and rethrown as
                // UnauthorizedAccessException with the original inside; every other COM error
                // propagates unchanged.
                if (ce.ErrorCode == unchecked((int) 0x806D0004))
                {
                    throw new UnauthorizedAccessException("The PDB file is in use.", ce);
                }

                throw;
            }
        }

        this.asyncMethodPropertyWriter = this.unmanagedWriter as ISymUnmanagedAsyncMethodPropertiesWriter;

        this.customMetadataWriter = new PdbCustomMetadataWriter(this.unmanagedWriter, moduleWriter);

        // Walks every method body of the module, so it needs the module writer set above.
        this.GetTypesForSignatures();
    }

    public void Prepare()
    {
        // Defines every document of the original PDB before any method is written, so later
        // lookups find their writers already cached.
        foreach (var document in this.reader.Documents)
        {
            this.GetUnmanagedDocumentWriter(document);
        }
    }

    /// <summary>
    /// Fills <see cref="typeSignatureToTypeMap"/> for <see cref="LocalVariableDeclaration.Type"/> fields
    /// that have a <see cref="ITypeSignature"/> type instead of a <see cref="IType"/> type.
    /// </summary>
    private void GetTypesForSignatures()
    {
        using (IEnumerator<MetadataDeclaration> enumerator = this.moduleWriter.Module.Tables.GetEnumerator(TokenType.MethodDef))
        {
            while (enumerator.MoveNext())
            {
                MethodDefDeclaration method = (MethodDefDeclaration) enumerator.Current;
                if (!method.HasBody)
                {
                    continue;
                }

                // Ordinals 0 through LocalVariableMaxOrdinal-1 are visited; a type that already is
                // an IType, or a signature already mapped, is skipped, so FixType runs once per
                // distinct signature.
                int localVariableCount = method.MethodBody.LocalVariableMaxOrdinal;
                for (int i = 0; i < localVariableCount; i++)
                {
                    LocalVariableDeclaration localVariableDeclaration = method.MethodBody.GetLocalVariable( i );
                    if (localVariableDeclaration.Type is IType || this.typeSignatureToTypeMap.ContainsKey(localVariableDeclaration.Type))
                    {
                        continue;
                    }

                    this.typeSignatureToTypeMap[localVariableDeclaration.Type] = this.moduleWriter.Module.FixType(localVariableDeclaration.Type);
                }
            }
        }
    }


    private ISymUnmanagedDocumentWriter GetUnmanagedDocumentWriter(ISourceDocument document)
    {
        // The native document writer is cached on the PdbDocument, so each document is defined
        // only once no matter how many methods reference it.
        PdbDocument pdbDocument = (PdbDocument) document;
        ISymUnmanagedDocumentWriter documentWriter = pdbDocument.DocumentWriter;

        if (documentWriter == null)
        {
            Guid language = pdbDocument.Language;
            Guid languageVendor = pdbDocument.LanguageVendor;
            Guid documentType = pdbDocument.DocumentType;

            // DefineDocument takes the GUIDs by reference, hence the local copies.
            pdbDocument.DocumentWriter = documentWriter = this.unmanagedWriter.DefineDocument(
                pdbDocument.FileName,
                ref language,
                ref languageVendor,
                ref documentType );

            // An empty algorithm GUID means no checksum was recorded for the document.
            if (pdbDocument.ChecksumAlgorithmId != Guid.Empty)
            {
                unsafe
                {
                    fixed (byte* pData = pdbDocument.Checksum)
                    {
                        documentWriter.SetCheckSum(
                            pdbDocument.ChecksumAlgorithmId,
                            (uint) pdbDocument.Checksum.Length,
                            pData );
                    }

                }
            }

            // Embedded source bytes are pinned and handed to the native writer with their length.
            if (pdbDocument.EmbeddedSource != null)
            {
                unsafe
                {
                    fixed (byte* pData = &pdbDocument.EmbeddedSource[0])
                    {
                        int hResult = documentWriter.SetSource(
                            (uint) pdbDocument.EmbeddedSource.Length,
                            pData);
                    }
                }
            }
        }

        return documentWriter;
    }

    public void OpenMethod(MethodDefDeclaration method, int[] localVariableIndexMapping)
    {
        // These fields stay in force for every following call until CloseMethod; OpenScope and
        // DefineLocalVariable read them.
        this.currentMethod = method;
        this.localVariableIndexMapping = localVariableIndexMapping;
        this.currentMethodToken = this.moduleWriter.GetMappedDeclarationToken( method );

        CoreTrace.DebugWriter?.WriteLine( $"Open method {method} (0x{this.currentMethodToken:x})." );

        // The custom metadata writer is opened before the native method so both track the same
        // method.
        this.customMetadataWriter.OpenMethod( method );

        this.unmanagedWriter.OpenMethod( (int) this.currentMethodToken.Value );
    }

    public void CloseMethod()
    {
        CoreTrace.DebugWriter?.WriteLine( $"Close method (0x{this.currentMethodToken:x})." );

        // Hoisted scopes are emitted in field-number order, one per slot up to the highest field
        // seen, so a skipped field number is emitted as a default scope; slots are reset so the
        // next method starts empty.
        if (iteratorScopesLength > 0)
        {
            for (int i = 0; i < iteratorScopesLength; i++)
            {
                StateMachineHoistedLocalScope scope = this.hoistedLocalScopes[i];
                CoreTrace.DebugWriter?.WriteLine($"Add iterator scope #{i} 0x{scope.StartOffset:x}-0x{scope.EndOffset:x}.");
                this.customMetadataWriter.AddIteratorScope(scope.StartOffset, scope.EndOffset);
                this.hoistedLocalScopes[i] = default;
            }

            this.iteratorScopesLength = 0;
        }

        if (this.currentMethod != null)
        {
            // Forwarding tokens from the original module are remapped before being written;
            // missing import references or a null token yield MetadataToken.Null.
            this.customMetadataWriter.CloseMethod(
                this.currentImportReferences?.NamespaceReferenceGroups,
                this.currentImportReferences?.NamespaceForwardMethodToken.IsNull == false
                    ? this.moduleWriter.GetMappedDeclarationToken(this.currentImportReferences.NamespaceForwardMethodToken)
                    : MetadataToken.Null,
                this.currentImportReferences?.ModuleForwardModuleToken.IsNull == false
                    ? this.moduleWriter.GetMappedDeclarationToken(this.currentImportReferences.ModuleForwardModuleToken)
                    : MetadataToken.Null);
            this.currentImportReferences = null;
        }
        else
        {
            this.customMetadataWriter.CloseMethod( null, MetadataToken.Null, MetadataToken.Null );
        }

        // For a state-machine method, the mapped token of its kickoff method is recorded so
        // debuggers can link this method back to it.
        MethodDefDeclaration kickoffMethod = this.currentMethod.MethodBody.StateMachineKickoffMethod;
        if ( kickoffMethod != null && this.asyncMethodPropertyWriter != null)
        {
            MetadataToken kickoffToken = this.moduleWriter.GetMappedDeclarationToken(kickoffMethod);
            this.asyncMethodPropertyWriter.DefineKickoffMethod( kickoffToken.Value );
        }

        // Native CloseMethod comes last, after all custom debug info of the method has been
        // written.
        this.unmanagedWriter.CloseMethod();
        this.currentMethod = null;
    }

    public void SetAsyncSteppingInfo(int catchHandlerOffset, IReadOnlyList<int> yieldOffsets, IReadOnlyList<int> resumeOffsets)
    {
        if (this.asyncMethodPropertyWriter != null)
        {
            // Yield and resume offsets are paired by index, so unequal counts cannot be written;
            // error PS0231 is reported and no async info is written for the method.
            if (yieldOffsets.Count != resumeOffsets.Count)
            {
                CoreMessageSource.Instance.Write(MessageLocation.Of(this.currentMethod), SeverityType.Error, "PS0231", new object[] {this.currentMethod});
                return;
            }

            if (yieldOffsets.Count > 0)
            {
                var length = yieldOffsets.Count;
                var yieldOffsets2 = new uint[length];
                var resumeOffsets2 = new uint[length];
                var methodTokens = new uint[length];
                for ( var i = 0; i < length; i++ )
                {
                    yieldOffsets2[i] = (uint) yieldOffsets[i];
                    resumeOffsets2[i] = (uint) resumeOffsets[i];
                    // Every yield point is attributed to the current method's token.
                    methodTokens[i] = currentMethodToken.Value;
                }

                this.asyncMethodPropertyWriter.DefineAsyncStepInfo( (uint) length, yieldOffsets2, resumeOffsets2, methodTokens );
            }

            // A negative offset means there is no catch handler to report.
            if (catchHandlerOffset >= 0)
            {
                this.asyncMethodPropertyWriter.DefineCatchHandlerILOffset( (uint) catchHandlerOffset );
            }
        }
    }

    public void DefineSequencePoints(IReadOnlyList<KeyValuePair<int, SymbolSequencePoint>> sequencePoints)
    {
        // Define sequences points. These must be grouped by document.

        int sequencePointCount = sequencePoints.Count;

        int startIndex = 0;
        ISourceDocument documentGroup = null;

        int i;

        // Example with documents A, A, B: at i=1 the next point's document differs, so points 0-1
        // are flushed for A and startIndex becomes 2; at i=2 there is no next point, so point 2 is
        // flushed for B.
        for ( i = 0; i < sequencePointCount; i++ )
        {
            var sequencePoint = sequencePoints[i].Value;
            var nextSequencePoint =
                i + 1 < sequencePointCount
                    ? sequencePoints[i + 1].Value
                    : null;

            // A point with a null document leaves the group unset, so it joins the group of the
            // next point that has one; a next point with a null document never splits a group
            // either.
            if (documentGroup == null)
            {
                documentGroup = sequencePoint.SourceDocument;
            }

            // Invoke DefineSequencePoints immediately after a document switch and at the end.
            if (nextSequencePoint == null
                || documentGroup != null
                  && nextSequencePoint.SourceDocument != null
                  && documentGroup != nextSequencePoint.SourceDocument)
            {
                int groupCount = i - startIndex + 1;
                int[] offsets = new int[groupCount];
                int[] startLines = new int[groupCount];
                int[] startColumns = new int[groupCount];
                int[] endLines = new int[groupCount];
                int[] endColumns = new int[groupCount];

                for (int j = startIndex; j <= i; j++)
                {
                    var pair = sequencePoints[j];
                    int k = j - startIndex;

                    offsets[k] = pair.Key;
                    startLines[k] = pair.Value.StartLine;
                    startColumns[k] = pair.Value.StartColumn;
                    endLines[k] = pair.Value.EndLine;
                    endColumns[k] = pair.Value.EndColumn;
                }

                // A group with no document or an empty file name is written against
                // PdbDocument.NoDocument.
                var sourceDocument =
                    documentGroup == null || string.IsNullOrEmpty(documentGroup.FileName)
                        ? PdbDocument.NoDocument
                        : documentGroup;

                // Cleared so the next iteration starts a new group from its own point's document.
                documentGroup = null;

                var unmanagedDocumentWriter = this.GetUnmanagedDocumentWriter(sourceDocument);

                CoreTrace.DebugWriter?.WriteLine($"Define {offsets.Length} sequence points.");

                this.unmanagedWriter.DefineSequencePoints(unmanagedDocumentWriter, offsets.Length, offsets, startLines, startColumns, endLines, endColumns);

                startIndex = i + 1;
            }
        }
    }

    public void OpenScope(IDebugLocalScopeMembers scope, int startOffset)
    {
        CoreTrace.DebugWriter?.WriteLine( $"Open scope: 0x{startOffset:x}" );
        this.unmanagedWriter.OpenScope(startOffset);

        this.customMetadataWriter.OpenScope( startOffset );

        if ( this.scopes.Count == 0 )
        {
            // We are opening the root scope, so we must import namespaces.
            CustomDebuggingInformation cdi = this.currentMethod.MethodBody.CustomDebuggingInformation;

            // The chain may hold only import references, kept until CloseMethod, and imported
            // namespaces, emitted at once; any other entry fails an assertion.
            while ( cdi != null )
            {
                switch ( cdi )
                {
                    case PdbScopeImportReferences namespaceReferences:
                        this.DefineImportReferences( namespaceReferences );
                        break;

                    case PdbScopeImports imports:
                        this.DefineImports( imports );
                        break;

                    default:
                        throw new AssertionFailedException();
                }

                cdi = cdi.Next;
            }
        }

        // Custom debug info on a scope itself is not supported and fails an assertion.
        if (scope.CustomDebuggingInformation != null)
        {
            throw new AssertionFailedException();
        }

        // Variables and constants are defined after the native scope is opened, so they belong to
        // it.
        if ( !scope.Variables.IsNullOrEmpty() )
        {
            foreach ( IDebugLocalVariable variable in scope.Variables )
            {
                this.DefineLocalVariable( variable );
            }
        }

        if ( !scope.Constants.IsNullOrEmpty() )
        {
            foreach ( IDebugLocalConstant constant in scope.Constants )
            {
                this.DefineConstant( constant );
            }
        }

        // Pushed last; CloseScope pops it, so opens and closes must be strictly nested.
        this.scopes.Push( scope );
    }

    public void CloseScope(IDebugLocalScopeMembers scope, int endOffset)
    {
        // Pops the innermost open scope; the custom metadata writer is closed before the native
        // scope, the reverse of the order in OpenScope.
        IDebugLocalScopeMembers closedScope = this.scopes.Pop();

        CoreTrace.DebugWriter?.WriteLine( $"Close scope: 0x{endOffset:x}" );
        this.customMetadataWriter.CloseScope( endOffset );

        this.unmanagedWriter.CloseScope(endOffset);
    }


    private MetadataToken GetTypeToken(IType type)
    {
        MetadataToken token = this.moduleWriter.GetMappedType(type);
        return token;
    }

    private void DefineLocalVariable(IDebugLocalVariable variable)
    {
        CoreTrace.DebugWriter?.WriteLine( $"Define local variable '{variable.Name}'." );

        // With a mapping, e.g. {0, -1, 1}, ordinal 2 is written to slot 1 and ordinal 1 is
        // dropped.
        int index = variable.Ordinal;

        if (this.localVariableIndexMapping != null)
        {
            index = this.localVariableIndexMapping[index];

            if (index < 0)
            {
                // This variable has been optimized away.
                return;
            }
        }

        // Signature types are resolved through the map built in the constructor; a missing entry
        // fails an assertion.
        IType type = variable.Type as IType;
        if (type is null && !this.typeSignatureToTypeMap.TryGetValue(variable.Type, out type))
        {
            throw new AssertionFailedException();
        }

        MetadataToken tokenType = this.GetTypeToken(type);

        // The local is described by kind and slot index only; the remaining address parts and the
        // IL range are passed as zero.
        this.unmanagedWriter.DefineLocalVariable2(
            variable.Name,
            variable.IsDebuggerHidden ? 1u : 0u,
            tokenType.Value,
            1,  // ADDR_VAR
            index,
            0,0,0, 0 );

        // Tuple element names and dynamic flags are attached to the same slot index; any other
        // entry kind fails an assertion.
        var cdi = variable.CustomDebuggingInformation;

        while (cdi != null)
        {
            switch (cdi)
            {
                case PdbTuple tuple:
                    this.customMetadataWriter.AddTuple(index, tuple.LocalName, tuple.Names);
                    break;

                case PdbDynamicLocal dynamicLocal:
                    this.customMetadataWriter.AddDynamicLocal(index, dynamicLocal.LocalName, dynamicLocal.Flags);
                    break;

                default:
                    throw new AssertionFailedException($"Unexpected CustomDebuggingInformation: {cdi}");
            }

            cdi = cdi.Next;
        }
    }

    private void DefineConstant(IDebugLocalConstant constant)
    {
        CoreTrace.DebugWriter?.WriteLine( $"Define constant variable '{constant.Name}'." );

        uint token;
        {
            // The constant's type is written as a local-constant signature token obtained from the
            // module writer.
            MetadataToken signatureToken = this.moduleWriter.GetLocalConstantSignatureToken(constant.Type);
            token = signatureToken.Value;
        }

        // Strings and DateTime take their own paths; every other value is marshalled to a VARIANT
        // directly.
        switch (constant.Value)
        {
            case string s:
                this.DefineConstantString(constant.Name, s, token);
                break;

            case DateTime d:
                this.DefineConstantDateTime( constant.Name, d, token );
                break;

            default:
                this.DefineConstantImpl(constant.Name, constant.Value, token);
                break;
        }

        var cdi = constant.CustomDebuggingInformation;

        while (cdi != null)
        {
            switch (cdi)
            {
                // For constants, tuple names use slot -1 with the constant's name, while dynamic
                // flags use slot 0 with the entry's own local name.
                case PdbTuple tuple:
                    this.customMetadataWriter.AddTuple(-1, constant.Name, tuple.Names);
                    break;

                case PdbDynamicLocal dynamicLocal:
                    this.customMetadataWriter.AddDynamicLocal(0, dynamicLocal.LocalName, dynamicLocal.Flags);
                    break;

                default:
                    throw new AssertionFailedException($"Unexpected CustomDebuggingInformation: {cdi}");
            }

            cdi = cdi.Next;
        }
    }

    private unsafe void DefineConstantImpl(string name, object value, uint signatureToken)
    {
        VariantStructure variant = default;
        // The VARIANT is filled in place on the stack by the marshaller and then passed by value
        // to the native call.
        Marshal.GetNativeVariantForObject(value, new IntPtr(&variant));

        this.unmanagedWriter.DefineConstant2(name, variant, signatureToken);
    }

    private void DefineConstantDateTime(string name, DateTime value, uint signatureToken)
    {
        try
        {
            // Failures are reported as recoverable errors, so one unwritable DateTime constant
            // does not stop the PDB.
            this.unmanagedWriter.DefineConstant2(name, new VariantStructure(value), signatureToken);
        }
        catch ( Exception e )
        {
            this.ErrorObserver.OnRecoverableError( $"Failed to write local constant {name}, value={value}, token={signatureToken}. {e}" );
        }
    }

    /// <summary>
    /// Defines a string constant whose length can be at most 2032 bytes.
    /// </summary>
    private bool DefineConstantString(string name, string value, uint signatureToken)
    {
        int byteCount;
        // Round-tripping through UTF-8 replaces unpaired surrogates with the replacement
        // character, and byteCount is taken from those encoded bytes.
        if (!IsValidUnicodeString(value))
        {
            // Unpaired surrogate characters denote invalid Unicode. Maybe the user used Latin 1015?
            // Calculate the byte count to keep compatibility with .NET Framework, but convert to UTF8 to prevent 
            // DiaSymReader from throwing while resolving invalid surrogates.

            byte[] latin1 = Encoding.UTF8.GetBytes(value);
            byteCount = latin1.Length;
            value = Encoding.UTF8.GetString(latin1, 0, latin1.Length);
        }
        else
        {
            byteCount = Encoding.UTF8.GetByteCount(value);
        }

        // The PDB API state that that a string can only be 2048 bytes long but a test
        // whow that the actual limit is a bit lower. We subtract 16 bytes to be on the safe side.
        byteCount++; // Null terminator
        const int maxSight = 2032;
        // Example: 2031 encoded bytes plus the terminator make 2032 and are written; 2032 bytes
        // make 2033 and the constant is skipped with false.
        if (byteCount > maxSight)
        {
            return false;
        }

        // An ArgumentException also skips the constant with false; any other failure is reported
        // as recoverable but still returns true.
        try
        {
            this.DefineConstantImpl(name, value, signatureToken);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch ( Exception e )
        {
            this.ErrorObserver.OnRecoverableError( $"Failed to write local constant {name}, value={value}, token={signatureToken}. {e}" );
        }

        return true;
    }

    private static bool IsValidUnicodeString(string str)
    {
        // Scans UTF-16 units: a high surrogate must be followed by a low one, consumed with it,
        // and a lone low surrogate fails. Example: U+D83D U+DE00 is valid, U+D800 followed by 'a'
        // is not.
        int i = 0;
        while (i < str.Length)
        {
            char charValue = str[i++];

            if (char.IsHighSurrogate(charValue))
            {
                if (i < str.Length && char.IsLowSurrogate(str[i]))
                {
                    i++;
                }
                else
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(charValue))
            {
                return false;
            }
        }

        return true;
    }

#region IDisposable Members

    public void Dispose()
    {
        this.Dispose(true);
    }

    /// <summary>
    /// Shared by Dispose and the finalizer: a writer never closed is aborted with errors swallowed,
    /// and the reference is dropped so a second call does no native work.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (this.unmanagedWriter != null)
        {
            if (!this.closed)
            {
                try
                {
                    this.unmanagedWriter.Abort();
                }
                catch (Exception)
                {
                    // Exception ignored.
                }
            }

            this.unmanagedWriter = null;
        }

        if (this.customMetadataWriter != null)
        {
            this.customMetadataWriter.Dispose();
        }

        if ( disposing )
        {
            // Only an explicit Dispose suppresses finalization.
            GC.SuppressFinalize( this );
        }
    }

    private void DefineImports( PdbScopeImports imports )
    {
        foreach ( var namespaceReference in imports.NamespaceReferences )
        {
            CoreTrace.DebugWriter?.WriteLine( $"Using namespace: {namespaceReference}." );
            this.unmanagedWriter.UsingNamespace( namespaceReference );
        }
    }

    private void DefineImportReferences( PdbScopeImportReferences references )
    {
        // A method may carry at most one import-references entry; a second one fails an assertion.
        if (this.currentImportReferences != null)
        {
            throw new AssertionFailedException("DefineNamespaceReferences called twice in the same method.");
        }

        this.currentImportReferences = references;
    }

    public unsafe void WriteToFile()
    {
        // Deterministic mode requires ISymUnmanagedWriter8 and casts directly; otherwise the extra
        // source data is written only if the writer supports it.
        ISymUnmanagedWriter8 symUnmanagedWriter8 = null;
        if ( isDeterministic )
        {
            symUnmanagedWriter8 = (ISymUnmanagedWriter8) this.unmanagedWriter;
        }
        else
        {
            symUnmanagedWriter8 = this.unmanagedWriter as ISymUnmanagedWriter8;
        }


        if ( symUnmanagedWriter8 != null )
        {
            // Source-link and source-server blobs are copied from the original PDB when present.
            if ( this.reader.SourceLinkData != null )
            {
                fixed ( byte* pSourceLinkData = &this.reader.SourceLinkData[0] )
                {
                    symUnmanagedWriter8.SetSourceLinkData( pSourceLinkData, this.reader.SourceLinkData.Length );
                }
            }

            if ( this.reader.SourceServerData != null )
            {
                fixed ( byte* pSourceServerData = &this.reader.SourceServerData[0] )
                {
                    symUnmanagedWriter8.SetSourceServerData( pSourceServerData, this.reader.SourceServerData.Length );
                }
            }
        }

        if (this.unmanagedWriter is ISymUnmanagedCompilerInfoWriter compilerInfoWriter && this.reader.CompilerInfo != null)
        {
            compilerInfoWriter.AddCompilerInfo( this.reader.CompilerInfo.Major, this.reader.CompilerInfo.Minor, this.reader.CompilerInfo.Build, this.reader.CompilerInfo.Revision, this.reader.CompilerInfo.Name );
        }

        if ( !this.reader.EntryPointMethodToken.IsNull )
        {
            // The entry point is remapped because tokens in the rewritten module may differ from
            // the original ones.
            this.unmanagedWriter.SetUserEntryPoint( (int) this.moduleWriter.GetMappedDeclarationToken( this.reader.EntryPointMethodToken ).Value );
        }

        // Order matters: Commit finalizes the bytes, their hash becomes the PDB id,
        // UpdateSignature writes that id back, and only then is the writer closed and the stream
        // copied to disk.
        if ( this.isDeterministic )
        {
            ((ISymUnmanagedWriter8) this.unmanagedWriter).Commit();

            
            using ( var hash = SHA256.Create() )
            {
                foreach ( var chunk in stream.GetChunks() )
                {
                    hash.TransformBlock(chunk.Array, chunk.Offset, chunk.Count, null, 0);
                }

                hash.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                // The same pdbId is later written into the CodeView debug directory by the fixup,
                // so module and PDB carry the same id.
                pdbId = ModuleId.Compute(hash.Hash);
            }

            ((ISymUnmanagedWriter8)this.unmanagedWriter).UpdateSignature(pdbId.Guid, pdbId.TimeStamp, age);

            this.unmanagedWriter.Close();
            this.closed = true;

            // File.OpenWrite does not truncate, but the constructor already deleted any existing
            // file.
            using var fileStream = File.OpenWrite(fileName);
            stream.CopyTo(fileStream);
        }
        else
        {
            // Non-deterministic output was written straight to the file by the native writer.
            this.unmanagedWriter.Close();
            this.closed = true;
        }
    }

    /// <summary>
    /// Deterministic modules get a CodeView entry plus a Deterministic marker entry; otherwise one
    /// entry produced by the native writer.
    /// </summary>
    int IDebugWriter.DebugDirectoryCount => !this.isDeterministic ? 1 : 2;

    unsafe void IDebugWriter.WriteDebugDirectory(int index, DebugDirectory* debugDirectory, BufferWriter writer, Action<Action> addFixupAction)
    {
        if ( isDeterministic )
        {
            switch ( index )
            {
                case 0:
                    this.WriteCodeViewDebugDirectory( debugDirectory, writer, addFixupAction );
                    break;

                case 1:
                    debugDirectory->Type = DebugDirectoryType.Deterministic;
                    break;
            }
        }
        else
        {
            // The buffer holds the CodeView header, the UTF-8 path and a terminating zero; the
            // native writer fills both the directory and this buffer.
            int debugInfoSize = sizeof(CodeViewInfoPdb70) + Encoding.UTF8.GetByteCount(this.fileName) + 1;
            byte* pDebugInfo = writer.Move(debugInfoSize);

            uint bytesWritten;

            this.unmanagedWriter.GetDebugInfo(debugDirectory, (uint) debugInfoSize, out bytesWritten, pDebugInfo);

            if (bytesWritten == 0)
            {
                throw new AssertionFailedException("GetDebugInfo returned empty data.");
            }

            // Set timestamp because the DiaSymReader API does not provide one.
            debugDirectory->TimeDateStamp = this.moduleWriter.PeWriter.TimeStamp;
        }
    }
    
    
    private unsafe void WriteCodeViewDebugDirectory(DebugDirectory* debugDirectory, BufferWriter writer, Action<Action> addFixupAction )
    {
        // size of CodeViewInfoPdb70 structure from DebugDirectory
        int fileNameByteCount = Encoding.UTF8.GetByteCount(this.fileName);
        // Example: for a 20-byte UTF-8 path the payload is sizeof(CodeViewInfoPdb70) + 21 bytes.
        int coveViewSize = sizeof(CodeViewInfoPdb70) + fileNameByteCount + 1 /* null termination */;

        // Fill the debug directory
        debugDirectory->Type = DebugDirectoryType.CodeView;
        // Version fields of this entry are fixed values.
        debugDirectory->MajorVersion = 0x100;
        debugDirectory->MinorVersion = 0x504D;

        // Fill CoveInfoView.
        CodeViewInfoPdb70* coveViewHeader = (CodeViewInfoPdb70*)writer.Move(coveViewSize);
        // Signature and age are set now; the GUID and timestamp depend on the PDB hash, which does
        // not exist yet.
        coveViewHeader->CodeViewSignature = 0x53445352;
        coveViewHeader->Age = age;

        byte* fileNameBytes = (byte*) (coveViewHeader + 1);
        fixed (char* pFileName = this.fileName)
        {
            Encoding.UTF8.GetBytes(pFileName, this.fileName.Length, fileNameBytes, fileNameByteCount);
        }

        // The fixup captures raw pointers into the directory and the buffer, so it must run while
        // they are still valid and after WriteToFile has computed pdbId; run earlier, it writes
        // the default id.
        addFixupAction( () =>
        {
            debugDirectory->TimeDateStamp = pdbId.TimeStamp;
            coveViewHeader->Guid = pdbId.Guid;
        } );
    }

    public void DefineStateMachineHoistedLocalScope(int field, int startOffset, int endOffset)
    {
        CoreTrace.DebugWriter?.WriteLine($"Defining iterator field {field} = 0x{startOffset:x}-{endOffset:x}");
        // Field numbers are 1-based and stored at field - 1; the array grows to at least field,
        // doubling otherwise. Example: field 40 with 32 slots resizes to 64 and fills slot 39.
        if (this.hoistedLocalScopes.Length < field)
        {
            Array.Resize(ref this.hoistedLocalScopes, Math.Max(field, this.hoistedLocalScopes.Length * 2));
        }

        this.hoistedLocalScopes[field - 1] = new StateMachineHoistedLocalScope(startOffset, endOffset);

        // Redefining a field overwrites its slot, and the length only grows within a method.
        if (this.iteratorScopesLength < field)
        {
            this.iteratorScopesLength = field;
        }
    }
#endregion

#region Finalizer

    ~PdbWriter()
    {
        // Releases the native writer when Dispose was never called.
        this.Dispose(disposing: false);
    }
#endregion
}
