/*
 * Wraps a native PDB reader so calls through ISymUnmanagedReader3 and
 * ISymUnmanagedCompilerInfoReader are measured under the "WindowsPdb.COM" source and then
 * forwarded. This is where the wrapper graph starts: documents and methods returned by the inner
 * reader are wrapped before they reach the caller. Wrapped methods yield wrapped scopes, and
 * scopes yield wrapped methods and scopes, so instrumentation follows the caller through the
 * object graph. Arguments that are wrappers are unwrapped through Inner before they reach the
 * native reader. Each method returns the inner HRESULT and wraps out values after the inner call
 * returns.
 */
using Microsoft.DiaSymReader;
using PostSharp.CoreBenchmark;
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IStream = System.Runtime.InteropServices.ComTypes.IStream; // WindowsBase also has an IStream type

namespace PostSharp.Platform.WindowsPdb;

/// <summary>
/// Instruments a <see cref="ISymUnmanagedReader3"/> for CoreBenchmarks.
/// </summary>
internal class BenchmarkingSymUnmanagedReader3 : ISymUnmanagedReader3, ISymUnmanagedCompilerInfoReader
{
    /// <summary>
    /// The same source label as the other wrappers, so all of these COM calls are grouped under one
    /// name in the measurements.
    /// </summary>
    private const string Source = "WindowsPdb.COM";

    /// <summary>
    /// Typed as ISymUnmanagedReader3 and protected, so the Reader4 subclass can cast it to its
    /// richer interface.
    /// </summary>
    protected readonly ISymUnmanagedReader3 _inner;

    /// <summary>
    /// Protected, so outside code creates wrappers through Wrap, which chooses the subclass.
    /// </summary>
    protected BenchmarkingSymUnmanagedReader3( ISymUnmanagedReader3 inner )
    {
        this._inner = inner;
    }

    /// <summary>
    /// An inner reader that also implements ISymUnmanagedReader4 gets the Reader4 wrapper, so
    /// callers that query the result for that interface still find it; any other reader gets this
    /// class.
    /// </summary>
    public static ISymUnmanagedReader3 Wrap(ISymUnmanagedReader3 inner)
    {
        if (inner is ISymUnmanagedReader4 inner4)
        {
            return new BenchmarkingSymUnmanagedReader4(inner4);
        }

        return new BenchmarkingSymUnmanagedReader3(inner);
    }

    #region ISymUnmanagedReader

    /// <summary>
    /// The document is wrapped after the inner call whatever its HRESULT; a null out value stays
    /// null.
    /// </summary>
    public int GetDocument( string url, Guid language, Guid languageVendor, Guid documentType, out ISymUnmanagedDocument document )
    {
        using var _ = Instrumentation.DebugReader?.Measure( Source, "ISymUnmanagedReader.GetDocument" );

        var success = this._inner.GetDocument( url, language, languageVendor, documentType, out document );
        document = BenchmarkingSymUnmanagedDocument.Wrap( document );

        return success;
    }

    public int GetDocuments( int bufferLength, out int count, ISymUnmanagedDocument[] documents )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetDocuments" );

        // The inner reader fills the caller's array first. WrapArray then replaces the first count
        // entries with wrappers, skipping nulls, so the same array returns to the caller
        // instrumented.
        var success = this._inner.GetDocuments( bufferLength, out count, documents );
        BenchmarkingSymUnmanagedDocument.WrapArray( documents, count );

        return success;
    }

    public int GetUserEntryPoint( out int methodToken )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetUserEntryPoint");

        return this._inner.GetUserEntryPoint( out methodToken );
    }

    /// <summary>
    /// Wrap picks the async wrapper when the native method supports it, so casting the returned
    /// method to ISymUnmanagedAsyncMethod still works.
    /// </summary>
    public int GetMethod( int methodToken, out ISymUnmanagedMethod method )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetMethod");

        var success = this._inner.GetMethod( methodToken, out method );
        method = BenchmarkingSymUnmanagedMethod.Wrap( method );

        return success;
    }

    public int GetMethodByVersion( int methodToken, int version, out ISymUnmanagedMethod method )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetMethodByVersion" );

        // The inner result goes to a local and is then wrapped into the out parameter, which has
        // the same effect as in the other getters.
        var success = this._inner.GetMethodByVersion( methodToken, version, out ISymUnmanagedMethod meth );
        method = BenchmarkingSymUnmanagedMethod.Wrap( meth );

        return success;
    }

    public int GetVariables( int parent, int bufferLength, out int count, ISymUnmanagedVariable[] variables )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetVariables");

        // Returned variables are forwarded without a wrapper, so calls on them are not measured.
        return this._inner.GetVariables( parent, bufferLength, out count, variables );
    }

    public int GetGlobalVariables( int bufferLength, out int count, ISymUnmanagedVariable[] variables )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetGlobalVariables" );

        return this._inner.GetGlobalVariables( bufferLength, out count, variables );
    }

    public int GetMethodFromDocumentPosition( ISymUnmanagedDocument document, int line, int column, out ISymUnmanagedMethod method )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetMethodFromDocumentPosition" );

        // A document this wrapper handed out is unwrapped so the native reader receives its own
        // object; the method it finds is then wrapped for the caller.
        ISymUnmanagedDocument unwrappedDocument = document is BenchmarkingSymUnmanagedDocument bdoc ? bdoc.Inner : document;
        var success = this._inner.GetMethodFromDocumentPosition( unwrappedDocument, line, column, out method );
        method = BenchmarkingSymUnmanagedMethod.Wrap( method );

        return success;
    }

    /// <summary>
    /// The inner reader writes the attribute bytes into the caller's buffer; bufferLength and count
    /// follow the inner call's rules unchanged.
    /// </summary>
    public int GetSymAttribute( int parent, string name, int bufferLength, out int count, byte[] buffer )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetSymAttribute");

        return this._inner.GetSymAttribute( parent, name, bufferLength, out count, buffer );
    }

    public int GetNamespaces( int bufferLength, out int count, ISymUnmanagedNamespace[] namespaces )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetNamespaces");

        return this._inner.GetNamespaces( bufferLength, out count, namespaces );
    }

    /// <summary>
    /// The metadata importer, paths and stream are passed through unchanged.
    /// </summary>
    public int Initialize( object metadataImporter, string fileName, string searchPath, IStream stream )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.Initialize");

        return this._inner.Initialize( metadataImporter, fileName, searchPath, stream );
    }

    public int UpdateSymbolStore( string fileName, IStream stream )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.UpdateSymbolStore");

        return this._inner.UpdateSymbolStore( fileName, stream );
    }

    public int ReplaceSymbolStore( string fileName, IStream stream )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.ReplaceSymbolStore");

        return this._inner.ReplaceSymbolStore( fileName, stream );
    }

    public int GetSymbolStoreFileName( int bufferLength, out int count, char[] fileName )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetSymbolStoreFileName");

        return this._inner.GetSymbolStoreFileName( bufferLength, out count, fileName );
    }

    #endregion

    #region 2

    /// <summary>
    /// Documents go in unwrapped, and methods come out wrapped in place in the caller's array,
    /// bounded by the count the inner call reported.
    /// </summary>
    public int GetMethodsFromDocumentPosition( ISymUnmanagedDocument document, int line, int column, int bufferLength, out int count, ISymUnmanagedMethod[] methods )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetMethodsFromDocumentPosition");

        ISymUnmanagedDocument unwrappedDocument = document is BenchmarkingSymUnmanagedDocument bdoc ? bdoc.Inner : document;
        var success = this._inner.GetMethodsFromDocumentPosition( unwrappedDocument, line, column, bufferLength, out count, methods );
        BenchmarkingSymUnmanagedMethod.WrapArray( methods, count );

        return success;
    }

    public int GetDocumentVersion( ISymUnmanagedDocument document, out int version, out bool isCurrent )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetDocumentVersion");

        ISymUnmanagedDocument unwrappedDocument = document is BenchmarkingSymUnmanagedDocument bdoc ? bdoc.Inner : document;
        return this._inner.GetDocumentVersion( unwrappedDocument, out version, out isCurrent );
    }

    public int GetMethodVersion( ISymUnmanagedMethod method, out int version )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader.GetMethodVersion");

        // Methods are unwrapped the same way as documents, through
        // BenchmarkingSymUnmanagedMethod.Inner; this also covers the async subclass, which
        // inherits Inner.
        ISymUnmanagedMethod unwrappedMethod = method is BenchmarkingSymUnmanagedMethod bmethod ? bmethod.Inner : method;
        return this._inner.GetMethodVersion( unwrappedMethod, out version );
    }

    #endregion

    #region 3

    /// <summary>
    /// Wraps the result the same way as GetMethodByVersion, but writes the out parameter directly.
    /// </summary>
    public int GetMethodByVersionPreRemap( int methodToken, int version, out ISymUnmanagedMethod method )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader2.GetMethodByVersionPreRemap");

        var success = this._inner.GetMethodByVersionPreRemap( methodToken, version, out method );
        method = BenchmarkingSymUnmanagedMethod.Wrap( method );

        return success;
    }

    public int GetSymAttributePreRemap( int parent, string name, int bufferLength, out int count, byte[] buffer )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader2.GetSymAttributePreRemap");

        return this._inner.GetSymAttributePreRemap( parent, name, bufferLength, out count, buffer );
    }

    /// <summary>
    /// Follows the in-place pattern of GetMethodsFromDocumentPosition: unwrap the document, let the
    /// inner reader fill methods, then wrap the first count entries.
    /// </summary>
    public int GetMethodsInDocument( ISymUnmanagedDocument document, int bufferLength, out int count, ISymUnmanagedMethod[] methods )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader2.GetMethodsInDocument");

        ISymUnmanagedDocument unwrappedDocument = document is BenchmarkingSymUnmanagedDocument bdoc ? bdoc.Inner : document;
        var success = this._inner.GetMethodsInDocument( unwrappedDocument, bufferLength, out count, methods );
        BenchmarkingSymUnmanagedMethod.WrapArray( methods, count );

        return success;
    }

    public int GetSymAttributeByVersion( int methodToken, int version, string name, int bufferLength, out int count, byte[] buffer )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader3.GetSymAttributeByVersion");

        return this._inner.GetSymAttributeByVersion( methodToken, version, name, bufferLength, out count, buffer );
    }

    public int GetSymAttributeByVersionPreRemap( int methodToken, int version, string name, int bufferLength, out int count, byte[] buffer )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedReader3.GetSymAttributeByVersionPreRemap");

        return this._inner.GetSymAttributeByVersionPreRemap( methodToken, version, name, bufferLength, out count, buffer );
    }

    /// <summary>
    /// Reached through ISymUnmanagedCompilerInfoReader, which the inner ISymUnmanagedReader3 may or
    /// may not implement, so support is checked at call time.
    /// </summary>
    public int GetCompilerInfo( out ushort major, out ushort minor, out ushort build, out ushort revision, int bufferLength, out int count, char[] name )
    {
        using var _ = Instrumentation.DebugReader?.Measure(Source, "ISymUnmanagedCompilerInfoReader.GetCompilerInfo");

        if ( this._inner is ISymUnmanagedCompilerInfoReader c )
        {
            return c.GetCompilerInfo( out major, out minor, out build, out revision, bufferLength, out count, name );
        }
        else 
        {
            // The out parameters must be assigned before returning, so they are zeroed alongside
            // the E_NOTIMPL HRESULT, which tells callers the inner reader lacks this capability.
            major = minor = build = revision = 0;
            count = 0;
            name = null;
            return unchecked((int)0x80004001); // E_NOTIMPL
        }
    }
    #endregion
}
